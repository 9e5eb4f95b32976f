using System.ComponentModel.Composition;
using System.IO;
using System.Text;

namespace DaltaRen.Shared.Infrastructure.Xml
{
    /// <summary>
    /// Writes and reads objects as XML with <see cref="System.Xml.Serialization.XmlSerializer"/>.
    /// </summary>
    [Export(typeof(IXmlSerializer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DrmXmlSerializer : IXmlSerializer
    {
        /// <summary>
        /// Returns the XML text; its declaration names <paramref name="encoding"/>.
        /// </summary>
        public string Serialize<T>(T value, Encoding encoding)
        {
            using (var writer = new EncodedStringWriter(encoding))
            {
                new System.Xml.Serialization.XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public T Deserialize<T>(string content)
        {
            using (var reader = new StringReader(content))
            {
                return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        private sealed class EncodedStringWriter : StringWriter
        {
            private readonly Encoding encoding;

            public EncodedStringWriter(Encoding encoding)
            {
                this.encoding = encoding;
            }

            public override Encoding Encoding => encoding;
        }
    }
}
