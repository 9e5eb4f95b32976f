using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    /// <summary>
    /// A text in one culture. Equal when all three values are equal.
    /// </summary>
    [DataContract]
    public class CultureSpecificString
    {
        /// <summary>
        /// The culture name, e.g. "de-DE".
        /// </summary>
        [DataMember]
        public string CultureCode { get; set; }

        [DataMember]
        public string CultureName { get; set; }

        [DataMember]
        public string Value { get; set; }

        public override bool Equals(object obj)
        {
            return obj is CultureSpecificString other && CultureCode == other.CultureCode && CultureName == other.CultureName && Value == other.Value;
        }

        public override int GetHashCode()
        {
            return (CultureCode + "|" + CultureName + "|" + Value).GetHashCode();
        }
    }
}
