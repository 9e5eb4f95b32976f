using System.Text;

namespace DaltaRen.Shared.Infrastructure.Xml
{
    public interface IXmlSerializer
    {
        string Serialize<T>(T value, Encoding encoding);

        T Deserialize<T>(string content);
    }
}
