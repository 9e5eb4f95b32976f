/*
 * Mutable record of one blocked license: its serial number, license hash and the time it was
 * blocked.
 */
using System;

namespace DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication
{
    public class BlockedLicense
    {
        public string SerialNumber { get; set; }

        public string LicenseHash { get; set; }

        public DateTime BlockedDateTime { get; set; }
    }
}
