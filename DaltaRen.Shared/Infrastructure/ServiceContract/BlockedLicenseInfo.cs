using System;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class BlockedLicenseInfo
    {
        [DataMember]
        public string LicenseHash { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public DateTime BlockedDateTime { get; set; }
    }
}
