using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class GetLicenseStatusDescriptionResponse : OperationResult
    {
        [DataMember]
        public List<LicenseStatusEntry> Data { get; set; }
    }
}
