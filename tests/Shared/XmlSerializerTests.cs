using System.Collections.Generic;
using System.Text;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Shared.Infrastructure.Xml;
using Xunit;

namespace Security.Tests.Shared
{
    public class XmlSerializerTests
    {
        [Fact]
        public void The_stored_licence_status_descriptions_read_back_equal()
        {
            var entries = new List<LicenseStatusEntry>
            {
                new LicenseStatusEntry
                {
                    Code = 5,
                    Descriptions = new[] { new CultureSpecificString { CultureCode = "de-DE", CultureName = "Deutsch", Value = "Aktiviert" } },
                    Values = new[] { new CultureSpecificString { CultureCode = "en-US", CultureName = "English", Value = "Activated" } }
                },
                new LicenseStatusEntry { Code = 12, Descriptions = new CultureSpecificString[0] }
            };
            var serializer = new DrmXmlSerializer();

            var xml = serializer.Serialize(entries, Encoding.UTF8);

            Assert.Contains("encoding=\"utf-8\"", xml);
            Assert.Equal(entries, serializer.Deserialize<List<LicenseStatusEntry>>(xml));
        }
    }
}
