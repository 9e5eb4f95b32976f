using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class GetBlockedLicensesResponse : OperationResult
    {
        [DataMember]
        public List<BlockedLicenseInfo> Data { get; set; }

        [DataMember]
        public DateTime LastUpdateTime { get; set; }
    }
}
