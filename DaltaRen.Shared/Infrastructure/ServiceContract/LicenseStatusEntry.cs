using System.Linq;
using System.Runtime.Serialization;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    /// <summary>
    /// The texts of one licence status. Equal when the code and both text lists are equal
    /// (the client compares the service's table with the stored one).
    /// </summary>
    [DataContract]
    public class LicenseStatusEntry
    {
        [DataMember]
        public byte Code { get; set; }

        [DataMember]
        public CultureSpecificString[] Descriptions { get; set; }

        [DataMember]
        public CultureSpecificString[] Values { get; set; }

        public override bool Equals(object obj)
        {
            return obj is LicenseStatusEntry other && Code == other.Code && AreEqual(Descriptions, other.Descriptions) && AreEqual(Values, other.Values);
        }

        public override int GetHashCode()
        {
            return Code;
        }

        private static bool AreEqual(CultureSpecificString[] first, CultureSpecificString[] second)
        {
            return first == null || second == null ? first == second : first.SequenceEqual(second);
        }
    }
}
