using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class GetLicenseStatusResponse : OperationResult
    {
        [DataMember]
        public GetLicenseStatusResult[] Results { get; set; }
    }
}
