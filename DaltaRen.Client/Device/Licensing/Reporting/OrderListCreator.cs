/*
 * Builds a license order list for a set of devices and writes it as a spreadsheet into a stream
 * supplied by the caller. CreateOrderList validates its arguments first. GenerateOrderListEntries
 * then asks IOrderListCalculator which articles each uncovered demand needs and turns them into
 * numbered, localized LicenseOrderEntry rows. WriteToFile passes those rows, with localized column
 * headers, to ExcelGenerator. The given culture drives both the article descriptions and all fixed
 * texts.
 */
namespace DaltaRen.Client.Device.Licensing.Reporting
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using DaltaRen.Client.Contract.Device.Licensing;
    using DaltaRen.Client.Contract.Device.Licensing.Reporting;
    using DaltaRen.Client.Extensions;
    using DaltaRen.Client.LicenseManagement.ArticleManagement;
    using DaltaRen.Client.Resources;
    using DaltaRen.Contract.Logging;
    using DaltaRen.Shared.Infrastructure.Extensions;
    using DaltaRen.Shared.Infrastructure.Utilities;

    [Export(typeof(IOrderListCreator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class OrderListCreator : IOrderListCreator
    {
        private readonly IOrderListCalculator _orderListCalculator;
        private readonly ILogger _logger;

        /// <summary>
        /// Column names paired by position with the localized headers built in WriteToFile; both
        /// arrays must keep the same order and length.
        /// </summary>
        private readonly string[] _headColumnsName = new[]
        {
            "OrderPosition",
            "DeviceName",
            "DeviceType",
            "ArticleNumber",
            "ArticleDescription",
            "AmountOfArticles",
            "Optional"
        };

        [ImportingConstructor]
        public OrderListCreator(ILicenseArticleManager licenseArticleManager, IOrderListCalculator orderListCalculator, ILoggerFactory loggerFactory)
        {
            this._orderListCalculator = orderListCalculator;
            this._logger = loggerFactory.GetLogger(typeof(OrderListCreator));
        }

        /// <summary>
        /// Order positions run on across devices and demands, because the current list size is
        /// passed as the offset; the first row is 1 and numbering never restarts.
        /// </summary>
        internal List<LicenseOrderEntry> GenerateOrderListEntries(IEnumerable<IDeviceLicenseDemandInfo> deviceLicenseInfos, CultureInfo culture)
        {
            var licenseOrderEntries = new List<LicenseOrderEntry>();
            foreach (var device in deviceLicenseInfos)
            {
                // Covered demands are skipped here, and the calculator also returns an empty array
                // for factory-covered or non-missing demands, so those add no rows.
                var articleDemands = device.LicenseDemands.Where(demand => !demand.IsCovered());
                foreach (var emptyArticleDemand in articleDemands)
                {
                    var licenses = GetLicenses(this._orderListCalculator.CalculateArticleInfos(emptyArticleDemand), device, emptyArticleDemand, culture, licenseOrderEntries.Count);
                    licenseOrderEntries.AddRange(licenses);
                }
            }

            return licenseOrderEntries;
        }

        public void CreateOrderList(ICollection<IDeviceLicenseDemandInfo> deviceLicenseInfos, CultureInfo culture, Stream result)
        {
            this._logger.Debug("Begin creating order list");
            // Validation runs before any entries are generated or written, so a bad argument
            // throws before the stream is used.
            Validate(deviceLicenseInfos, culture, result);

            var orderListEntries = this.GenerateOrderListEntries(deviceLicenseInfos, culture);
            this.WriteToFile(orderListEntries, culture, result);
        }

        private static void Validate(IEnumerable<IDeviceLicenseDemandInfo> deviceLicenseInfos, CultureInfo culture, Stream resultStream)
        {
            if (deviceLicenseInfos == null)
            {
                throw new ArgumentNullException(nameof(deviceLicenseInfos));
            }

            // An empty device collection is rejected with ArgumentException instead of producing a
            // list.
            if (!deviceLicenseInfos.Any())
            {
                throw new ArgumentException("Licenses are empty", nameof(deviceLicenseInfos));
            }

            if (culture == null)
            {
                throw new ArgumentNullException(nameof(culture));
            }

            if (resultStream == null)
            {
                throw new ArgumentNullException(nameof(resultStream));
            }
        }

        /// <summary>
        /// previousCount is the number of rows already produced; with 3 earlier rows, the first
        /// entry here gets position 4.
        /// </summary>
        private static IEnumerable<LicenseOrderEntry> GetLicenses(IEnumerable<LicenseOrderArticleInfo> licenses, IDeviceLicenseDemandInfo device, ILicenseDemand licenseDemand, CultureInfo culture, int previousCount)
        {
            var licenseOrderEntries = new List<LicenseOrderEntry>();
            foreach (var license in licenses)
            {
                var licenseArticleDescription = license.Article.GetLocalizedArticleDescription(culture);
                // A description that comes back as just the article number is left blank.
                // OptionalDiscourage demands are listed with amount 0 and the optional text, and
                // all others carry the calculated amount and the mandatory text.
                licenseOrderEntries.Add(new LicenseOrderEntry
                {
                    OrderPosition = previousCount + licenseOrderEntries.Count + 1,
                    DeviceName = device.DeviceName,
                    DeviceType = device.DeviceType,
                    ArticleNumber = license.Article.ArticleNumber,
                    ArticleDescription = license.Article.ArticleNumber == licenseArticleDescription ? string.Empty : licenseArticleDescription,
                    AmountOfArticles = licenseDemand.DemandType == LicenseDemandType.OptionalDiscourage ? 0 : license.Amount,
                    Optional = licenseDemand.DemandType == LicenseDemandType.OptionalDiscourage
                        ? LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageOptional", culture)
                        : LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageMandatory", culture),
                });
            }

            return licenseOrderEntries;
        }

        private void WriteToFile(IEnumerable<LicenseOrderEntry> deviceLicenseOrderEntries, CultureInfo culture, Stream resultStream)
        {
            // Header texts are built in the same order as _headColumnsName, which is what pairs
            // each localized header with its column.
            var localizedHeaderColumnsName = new[]
            {
                LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageColumnOrderPosition", culture),
                LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageColumnDeviceName", culture),
                LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageColumnDeviceType", culture),
                LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageColumnArticleNumber", culture),
                LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageColumnArticleDescription", culture),
                LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageColumnAmountOfArticles", culture),
                LocalizationResourcesHelper.GetLocalizedText(@"OrderListMessageColumnOptional", culture)
            };

            // The entries are converted to a DataTable and written to resultStream as a document
            // named OrderList.
            var excelGenerator = new ExcelGenerator(deviceLicenseOrderEntries.ToDataTable(), @"OrderList", localizedHeaderColumnsName, this._headColumnsName);
            excelGenerator.CreateDocument(resultStream);
        }
    }
}
