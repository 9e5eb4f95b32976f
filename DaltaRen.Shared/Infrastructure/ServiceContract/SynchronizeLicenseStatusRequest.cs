using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class SynchronizeLicenseStatusRequest
    {
        [DataMember]
        public IEnumerable<LicenseStatusTransition> LicenseStatusTransitions { get; set; }
    }
}
