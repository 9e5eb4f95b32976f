using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class SynchronizeLicenseStatusResponse : OperationResult
    {
        [DataMember]
        public List<SynchronizeLicenseStatusResult> Results { get; set; }
    }
}
