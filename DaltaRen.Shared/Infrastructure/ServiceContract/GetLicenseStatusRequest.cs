using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class GetLicenseStatusRequest
    {
        [DataMember]
        public ClientLicenseInfo[] ClientLicenses { get; set; }
    }
}
