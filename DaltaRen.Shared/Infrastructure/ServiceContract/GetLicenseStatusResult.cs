using System;
using System.Runtime.Serialization;
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class GetLicenseStatusResult
    {
        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public LicenseStatus LicenseStatus { get; set; }

        [DataMember]
        public string HardwareId { get; set; }

        [DataMember]
        public DateTime ExpirationDate { get; set; }

        [DataMember]
        public LicenseMisuse[] LicenseMisuses { get; set; }

        [DataMember]
        public int ResultCode { get; set; }
    }
}
