using DaltaRen.Shared.Infrastructure.License;
using Xunit;

namespace Security.Tests.Shared
{
    public class LicenseFormatterTests
    {
        private const string RawKey = "ABCDE12345FGHIJ67890KLMNO12345PQRST67890";
        private const string FormattedKey = "ABCDE-12345-FGHIJ-67890-KLMNO-12345-PQRST-67890";

        [Theory]
        [InlineData(RawKey)]
        [InlineData("abcde-12345-fghij-67890-klmno-12345-pqrst-67890")]
        [InlineData(" ABCDE_12345 FGHIJ\u201367890.KLMNO\t12345-PQRST-67890 ")]
        public void A_typed_key_is_corrected_to_the_formatted_key_and_is_the_same_key(string typedKey)
        {
            Assert.Equal(FormattedKey, LicenseFormatter.GetFormattedCorrectedLicenseKey(typedKey));
            Assert.True(LicenseFormatter.IsTheSameLicenseKey(typedKey, FormattedKey));
        }

        [Fact]
        public void The_raw_key_written_to_devices_gets_its_separators_back()
        {
            var raw = LicenseFormatter.ReplaceAndDeleteSpecialCharacters(FormattedKey);

            Assert.Equal(RawKey, raw);
            Assert.Equal(FormattedKey, LicenseFormatter.AddDashToLicense(raw));
        }

        [Fact]
        public void Formatting_does_not_complete_a_short_key()
        {
            Assert.Equal("ABCDE-FG", LicenseFormatter.GetFormattedCorrectedLicenseKey("abc-defg"));
        }

        [Fact]
        public void Keys_that_differ_in_one_character_are_not_the_same()
        {
            Assert.False(LicenseFormatter.IsTheSameLicenseKey(FormattedKey, FormattedKey.Replace("PQRST", "PQRSU")));
        }

        [Theory]
        [InlineData(FormattedKey, "ABCDE-*****-*****-*****-*****-*****-*****-*****")]
        [InlineData("ab", "AB")]
        [InlineData(null, "")]
        public void A_masked_key_shows_only_its_first_group(string licenseKey, string expected)
        {
            Assert.Equal(expected, LicenseFormatter.GetMaskedLicenseKey(licenseKey));
        }

        [Theory]
        [InlineData("  Max \t Mustermann\t", "Max Mustermann")]
        [InlineData("Oblerio\t\tGmbH   & Co", "Oblerio GmbH & Co")]
        public void A_customer_name_is_trimmed_and_its_blanks_and_tabs_are_single_blanks(string customerName, string expected)
        {
            Assert.Equal(expected, LicenseFormatter.StandardizeCustomerName(customerName));
        }
    }
}
