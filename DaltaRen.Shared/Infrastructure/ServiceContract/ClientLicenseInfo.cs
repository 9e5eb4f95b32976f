using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class ClientLicenseInfo
    {
        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string HardwareId { get; set; }
    }
}
