using System;
using System.Runtime.Serialization;
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class LicenseStatusTransition
    {
        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public DateTime ChangeDate { get; set; }

        [DataMember]
        public string HardwareId { get; set; }

        [DataMember]
        public LicenseStatus NewStatus { get; set; }

        [DataMember]
        public LicenseStatus? PreviousStatus { get; set; }

        [DataMember]
        public uint Version { get; set; }

        [DataMember]
        public DateTime ExpirationDate { get; set; }
    }
}
