using System;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class GetLicenseArticleCatalogueRequest
    {
        [DataMember]
        public DateTime LastUpdateDateTime { get; set; }
    }
}
