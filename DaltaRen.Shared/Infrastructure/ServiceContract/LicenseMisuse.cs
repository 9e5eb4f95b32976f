using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    [DataContract]
    public class LicenseMisuse
    {
        [DataMember]
        public int MisuseCode { get; set; }
    }
}
