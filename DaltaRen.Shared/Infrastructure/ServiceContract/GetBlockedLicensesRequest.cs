using System;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class GetBlockedLicensesRequest
    {
        [DataMember]
        public DateTime LastUpdateDateTime { get; set; }
    }
}
