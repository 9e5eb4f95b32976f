using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class LicenseArticleEntry
    {
        [DataMember]
        public string ArticleNumber { get; set; }

        [DataMember]
        public bool IsFlexible { get; set; }

        [DataMember]
        public byte TypeCode { get; set; }

        [DataMember]
        public bool IsAnonymous { get; set; }

        [DataMember]
        public short ValueCode { get; set; }

        [DataMember]
        public bool Display { get; set; }

        [DataMember]
        public bool IsTimeLimited { get; set; }

        [DataMember]
        public short? ValidTime { get; set; }

        [DataMember]
        public bool Transferable { get; set; }

        [DataMember]
        public short AmountOfLicenseKeys { get; set; }

        [DataMember]
        public byte? MultiplicityCode { get; set; }

        [DataMember]
        public short? Points { get; set; }

        [DataMember]
        public byte LicenseTypeId { get; set; }

        [DataMember]
        public short ProductCode { get; set; }

        [DataMember]
        public CultureSpecificString[] LicenseTypeDescriptionMultiLanguages { get; set; }

        [DataMember]
        public CultureSpecificString[] MultiplicityMultiLanguages { get; set; }

        [DataMember]
        public CultureSpecificString[] ProductMultiLanguages { get; set; }

        [DataMember]
        public CultureSpecificString[] ManufacturerMultiLanguages { get; set; }
    }
}
