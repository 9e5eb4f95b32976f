/*
 * A serializable record of one license status change: when, on which hardware, for which customer
 * and with which version. A null PreviousStatus means no prior status.
 */
using System;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
    [Serializable]
    public class StatusTransition
    {
        public string LicenseKey { get; set; }

        public DateTime ChangeDate { get; set; }

        public string HardwareId { get; set; }

        public LicenseStatus NewStatus { get; set; }

        public LicenseStatus? PreviousStatus { get; set; }

        public uint Version { get; set; }

        public string CustomerName { get; set; }
    }
}
