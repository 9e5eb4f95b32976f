using System;
using System.Collections.Generic;
using System.Linq;
using DaltaRen.Shared.Infrastructure.License;
using Xunit;

namespace Security.Tests.Shared
{
    public class LicenseArticleTests
    {
        // product 123, type 02, flexible, value 045, 12 points, anonymous, not displayed, transferable,
        // multiplicity 3, 2 keys, valid for 30 days
        private const string Article = "1230210451210132030";

        // product 123, type <type>, explicit, value 045, no points, not anonymous, displayed, transferable,
        // no multiplicity, 1 key, not time-limited
        private static string ExplicitArticle(string typeCode) => "123" + typeCode + "00450001101000";

        [Fact]
        public void Parse_reads_every_field_of_the_article_number()
        {
            var metaData = LicenseArticleMetaData.Parse(Article);

            Assert.Equal(Article, metaData.ArticleNumber);
            Assert.Equal(123, metaData.ProductCode);
            Assert.Equal(2, metaData.TypeCode);
            Assert.True(metaData.IsFlexible);
            Assert.Equal(45, metaData.ValueCode);
            Assert.Equal((short?)12, metaData.Points);
            Assert.True(metaData.IsAnonymous);
            Assert.False(metaData.Display);
            Assert.True(metaData.Transferable);
            Assert.Equal((byte?)3, metaData.MultiplicityCode);
            Assert.Equal(2, metaData.AmountOfLicenseKeys);
            Assert.True(metaData.IsTimeLimited);
            Assert.Equal((short?)30, metaData.ValidTime);
        }

        [Fact]
        public void Zero_optional_fields_are_absent()
        {
            var metaData = LicenseArticleMetaData.Parse(ExplicitArticle("01"));

            Assert.Null(metaData.Points);
            Assert.Null(metaData.MultiplicityCode);
            Assert.Null(metaData.ValidTime);
            Assert.False(metaData.IsTimeLimited);
        }

        [Fact]
        public void The_article_number_of_the_licence_data_is_its_19_digit_string_and_starts_with_the_short_number()
        {
            var articleNumber = LicenseArticleHelper.GetArticleNumberString(ulong.Parse(Article));

            Assert.Equal(Article, articleNumber);
            Assert.StartsWith("12302", LicenseArticleMetaData.Parse(articleNumber).ArticleNumber);
            Assert.Equal("0000000000000000042", LicenseArticleHelper.GetArticleNumberString(42));
        }

        [Theory]
        [InlineData(Article, true)]
        [InlineData("123021045121013203", false)]
        [InlineData("12302104512101320301", false)]
        [InlineData("12302104512101320x0", false)]
        [InlineData(null, false)]
        public void Only_19_digits_are_a_legal_article_format(string articleNumber, bool expected)
        {
            Assert.Equal(expected, LicenseArticleHelper.IsLegalArticleFormat(articleNumber));
        }

        [Theory]
        [InlineData("01", "Engineering")]
        [InlineData("02", "Runtime ExplicitRuntime")]
        [InlineData("03", "EvaluationExtensionEngineering EvaluationExtension")]
        [InlineData("04", "RuntimeEvaluationExtension EvaluationExtension")]
        [InlineData("05", "EngineeringOem Oem")]
        [InlineData("06", "RuntimeOem Oem")]
        [InlineData("07", "ECockpit")]
        [InlineData("08", "OnlineService")]
        public void The_type_code_classifies_the_licence(string typeCode, string expected)
        {
            var article = ExplicitArticle(typeCode);
            var number = ulong.Parse(article);
            var classes = new Dictionary<string, bool>
            {
                ["Engineering"] = LicenseHelper.IsEngineeringLicense(article),
                ["Runtime"] = LicenseHelper.IsRuntimeLicense(article),
                ["ExplicitRuntime"] = LicenseHelper.IsExplicitRuntimeLicense(article),
                ["EvaluationExtensionEngineering"] = LicenseHelper.IsEvaluationExtensionEngineeringLicense(article) && LicenseHelper.IsEvaluationExtensionEngineeringLicense(number),
                ["RuntimeEvaluationExtension"] = LicenseHelper.IsRuntimeEvaluationExtensionLicense(article),
                ["EvaluationExtension"] = LicenseHelper.IsEvaluationExtensionLicense(article),
                ["EngineeringOem"] = LicenseHelper.IsEngineeringOemLicense(article),
                ["RuntimeOem"] = LicenseHelper.IsRuntimeOemLicense(article),
                ["Oem"] = LicenseHelper.IsOemLicense(article),
                ["ECockpit"] = LicenseHelper.IsECockpitLicense(number),
                ["OnlineService"] = LicenseHelper.IsOnlineServiceLicense(number)
            };

            Assert.Equal(expected, string.Join(" ", classes.Where(c => c.Value).Select(c => c.Key)));
        }

        [Fact]
        public void Class_anonymity_and_add_on_match_come_from_the_article_number()
        {
            Assert.True(LicenseHelper.IsFlexibleLicense(Article));
            Assert.False(LicenseHelper.IsExplicitLicense(Article));
            Assert.False(LicenseHelper.IsExplicitRuntimeLicense(Article));
            Assert.True(LicenseHelper.IsAnonymousLicense(ulong.Parse(Article)));
            Assert.False(LicenseHelper.IsAnonymousLicense(ulong.Parse(ExplicitArticle("02"))));
            Assert.True(LicenseHelper.IsValidAddOnLicense(Article, 2, 123));
            Assert.False(LicenseHelper.IsValidAddOnLicense(Article, 2, 124));
        }

        [Fact]
        public void A_time_limited_article_expires_its_valid_time_from_now()
        {
            var before = DateTime.UtcNow;
            var expirationDate = LicenseHelper.GetExpirationDate(Article);

            Assert.True(LicenseHelper.IsTimeLimitedLicense(Article));
            Assert.InRange(expirationDate, before.AddDays(30), DateTime.UtcNow.AddDays(30));
        }

        [Fact]
        public void An_article_that_is_not_time_limited_has_no_expiration_date()
        {
            Assert.False(LicenseHelper.IsTimeLimitedLicense(ExplicitArticle("02")));
            Assert.Equal(DateTime.MinValue, LicenseHelper.GetExpirationDate(ExplicitArticle("02")));
        }
    }
}
