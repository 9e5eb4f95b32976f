using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class GetLicenseArticleCatalogueResponse : OperationResult
    {
        [DataMember]
        public List<LicenseArticleEntry> Data { get; set; }

        [DataMember]
        public DateTime LastUpdateTime { get; set; }
    }
}
