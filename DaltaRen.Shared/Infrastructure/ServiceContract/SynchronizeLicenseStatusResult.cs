using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class SynchronizeLicenseStatusResult
    {
        [DataMember]
        public LicenseStatusTransition StatusTransition { get; set; }

        [DataMember]
        public int ResultCode { get; set; }
    }
}
