/*
 * Builds client license article models, either by copying a fetched LicenseArticleEntry or by
 * parsing a bare article number. FromArticleEntry copies the scalar fields and turns four
 * multi-language collections into arrays. It then derives per-culture article descriptions, using
 * the cultures of the product descriptions as the language list. FromArticleNumber fills only what
 * LicenseArticleMetaData.Parse yields and leaves the description arrays unset. One shared MEF
 * export serves every importer, and its only state is the logger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using DaltaRen.Client.Contract;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.ArticleManagement
{
    /// <summary>
    /// MEF creates a single shared instance for all importers, so the class must keep no per-call
    /// state between calls.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILicenseArticleCreator))]
    internal class LicenseArticleCreator : ILicenseArticleCreator
    {
        private readonly ILogger _logger;

        [ImportingConstructor]
        public LicenseArticleCreator(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.GetLogger(typeof(LicenseArticleCreator));
        }

        public ContractModels.LicenseArticleModel FromArticleEntry(LicenseArticleEntry articleEntry)
        {
            ContractModels.LicenseArticleModel licenseArticleModel = new ContractModels.LicenseArticleModel
            {
                ArticleNumber = articleEntry.ArticleNumber,
                IsFlexible = articleEntry.IsFlexible,
                TypeCode = articleEntry.TypeCode,
                IsAnonymous = articleEntry.IsAnonymous,
                ValueCode = articleEntry.ValueCode,
                Display = articleEntry.Display,
                IsTimeLimited = articleEntry.IsTimeLimited,
                ValidTime = articleEntry.ValidTime,
                Transferable = articleEntry.Transferable,
                AmountOfLicenseKeys = articleEntry.AmountOfLicenseKeys,
                MultiplicityCode = articleEntry.MultiplicityCode,
                Points = articleEntry.Points,
                LicenseTypeId = articleEntry.LicenseTypeId,
                ProductCode = articleEntry.ProductCode
            };

            // A null collection becomes an empty array, so callers and GetDescriptions can
            // enumerate the result without checking for null.
            licenseArticleModel.LicenseTypeDescriptions = articleEntry.LicenseTypeDescriptionMultiLanguages?.ToArray() ??
                                                          Array.Empty<CultureSpecificString>();
            licenseArticleModel.MultiplicityDescriptions = articleEntry.MultiplicityMultiLanguages?.ToArray() ??
                                                           Array.Empty<CultureSpecificString>();
            licenseArticleModel.ProductDescriptions = articleEntry.ProductMultiLanguages?.ToArray() ??
                                                      Array.Empty<CultureSpecificString>();
            licenseArticleModel.ManufacturerDescriptions = articleEntry.ManufacturerMultiLanguages?.ToArray() ??
                                                           Array.Empty<CultureSpecificString>();

            // This must run after ProductDescriptions is assigned, because GetDescriptions
            // iterates it. For example, product descriptions in two cultures give at most two
            // article descriptions.
            licenseArticleModel.ArticleDescriptions = GetDescriptions(licenseArticleModel, articleEntry).ToArray();

            return licenseArticleModel;
        }

        public ContractModels.LicenseArticleModel FromArticleNumber(string articleNumber)
        {
            var returnValue = new ContractModels.LicenseArticleModel();

            // Null, empty or whitespace input returns a model with only default values, and Parse
            // is not called.
            if (string.IsNullOrWhiteSpace(articleNumber))
            {
                return returnValue;
            }

            // Only the fields parsed from the number are copied. LicenseTypeId and all description
            // arrays stay at the model's defaults.
            LicenseArticleMetaData articleMetaData = LicenseArticleMetaData.Parse(articleNumber);

            returnValue.ArticleNumber = articleMetaData.ArticleNumber;
            returnValue.IsFlexible = articleMetaData.IsFlexible;
            returnValue.TypeCode = articleMetaData.TypeCode;
            returnValue.ProductCode = articleMetaData.ProductCode;
            returnValue.ValueCode = articleMetaData.ValueCode;
            returnValue.Points = articleMetaData.Points;
            returnValue.IsAnonymous = articleMetaData.IsAnonymous;
            returnValue.Display = articleMetaData.Display;
            returnValue.Transferable = articleMetaData.Transferable;
            returnValue.MultiplicityCode = articleMetaData.MultiplicityCode;
            returnValue.AmountOfLicenseKeys = articleMetaData.AmountOfLicenseKeys;
            returnValue.IsTimeLimited = articleMetaData.IsTimeLimited;
            returnValue.ValidTime = articleMetaData.ValidTime;

            return returnValue;
        }

        /// <summary>
        /// Lazily yields one article description for each product-description culture, with the
        /// text built by LicenseArticleHelper for that culture. A culture code that CultureInfo
        /// does not recognise is logged and skipped, so the result can be shorter than the input.
        /// As an iterator, it only runs when FromArticleEntry calls ToArray.
        /// </summary>
        private IEnumerable<CultureSpecificString> GetDescriptions(
            ContractModels.LicenseArticleModel articleModel,
            LicenseArticleEntry articleEntry)
        {
            foreach (CultureSpecificString cultureSpecificProductDescription in articleModel.ProductDescriptions)
            {
                CultureSpecificString cultureSpecificString = null;
                try
                {
                    CultureInfo cultureInfo = CultureInfo.GetCultureInfo(cultureSpecificProductDescription.CultureCode);
                    string value = LicenseArticleHelper.GetArticleDescription(articleEntry, cultureInfo);
                    cultureSpecificString = new CultureSpecificString
                    {
                        CultureCode = cultureSpecificProductDescription.CultureCode,
                        CultureName = cultureSpecificProductDescription.CultureName,
                        Value = value
                    };
                }
                catch (CultureNotFoundException e)
                {
                    // The missing culture is logged as a warning, and the loop moves on to the
                    // next culture instead of failing the whole model.
                    _logger.Warn(Contract.Resources.Strings.CultureNotFound, e);
                }

                // A null value here means the culture lookup threw. Skipping it keeps null entries
                // out of ArticleDescriptions.
                if (cultureSpecificString is null)
                {
                    continue;
                }

                yield return cultureSpecificString;
            }
        }
    }
}
