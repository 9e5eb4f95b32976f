/*
 * Works out which license articles to order, and how many, to cover the missing amount of one
 * license demand. CalculateArticleInfos drops demands that are invalid, factory-covered or have
 * nothing missing. A non-flexible required article is ordered as is. A flexible one turns the
 * missing amount into a points budget, filled from all articles sharing its product code.
 * CalculateArticleInfosFromList sorts those articles by points, largest first, lets
 * CalculateWithPerfectMatch make a greedy pass, recurses on any shortfall and then merges the
 * entries per article.
 */
namespace DaltaRen.Client.Device.Licensing.Reporting
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using DaltaRen.Client.Contract;
    using DaltaRen.Client.Contract.Device.Licensing;
    using DaltaRen.Client.Contract.LicenseManagement;
    using DaltaRen.Client.Extensions;
    using DaltaRen.Contract.Logging;

    /// <summary>
    /// One shared instance is exported; it keeps only the repository and the logger, so nothing
    /// from one calculation carries over to the next.
    /// </summary>
    [Export(typeof(IOrderListCalculator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class OrderListCalculator : IOrderListCalculator
    {
        private readonly ILicenseArticleRepository _licenseArticleRepository;
        private readonly ILogger _logger;

        [ImportingConstructor]
        public OrderListCalculator(ILicenseArticleRepository licenseArticleRepository, ILoggerFactory loggerFactory)
        {
            this._licenseArticleRepository = licenseArticleRepository;
            this._logger = loggerFactory.GetLogger(typeof(OrderListCalculator));
        }
        public LicenseOrderArticleInfo[] CalculateArticleInfos(ILicenseDemand licenseDemand)
        {
            this._logger.DebugFormat("ArticleManager: Calculate missing Licenses for ArticleDemand '{0}'; Missing {1}; ArticleClass {2}", licenseDemand.RequiredArticleNumber, licenseDemand.Missing, licenseDemand.Class);

            var missing = licenseDemand.Missing;
            // Demands that need no order yield an empty array rather than null.
            if (!this.IsValidArticleDemand(licenseDemand))
            {
                return Array.Empty<LicenseOrderArticleInfo>();
            }

            var requiredArticle = this._licenseArticleRepository.FindLicenseArticle(licenseDemand.RequiredArticleNumber);
            if (requiredArticle.IsFlexible)
            {
                this._logger.Debug("ArticleManager: Required article is flexible");
                // For a flexible article the missing count is read as points to cover, and every
                // article with the same product code is a candidate.
                var found = this._licenseArticleRepository.FindLicenseArticles(requiredArticle.ProductCode);
                return this.CalculateArticleInfosFromList(licenseDemand.Missing, found);
            }

            this._logger.DebugFormat("ArticleManager: Required article '{0}' is not flexible. Use {1} license(s)", requiredArticle.ArticleNumber, missing);
            // Non-flexible demand: one entry for the required article, with the amount equal to
            // the missing count.
            return new[] { new LicenseOrderArticleInfo(requiredArticle, missing) };
        }

        /// <summary>
        /// Greedy pass over articles sorted by points, largest first: each article is added until
        /// the sum reaches or passes requiredPoints. An exact hit records that article and stops;
        /// an overshoot drops the last copy and adds any remaining copies of that article to
        /// licenses. pointsSum carries over between articles, while licensesCount restarts after
        /// each added entry. Returns the points covered, which is below requiredPoints unless an
        /// exact match was found. Example: required 7 with articles of 5 and 2 points gives 5×1,
        /// then 2×1, and returns 7.
        /// </summary>
        private static int CalculateWithPerfectMatch(int requiredPoints, IEnumerable<ILicenseArticle> sortedArticles, List<LicenseOrderArticleInfo> licenses)
        {
            var perfectPointsMath = false;
            int licensesCount = 0, point, pointsSum = 0;
            ILicenseArticle matchLicense = null;

            foreach(var license in sortedArticles)
            {
                point = license.Points.GetValueOrDefault();
                // Zero or missing points would never raise the sum, so the do-while below would
                // not end; such articles are skipped.
                if (point == 0) continue;
                // pointsSum is always below requiredPoints when this loop starts, so at least one
                // copy is added.
                do
                {
                    pointsSum += point;
                    licensesCount++;
                    if (pointsSum == requiredPoints)
                    {
                        perfectPointsMath = true;
                        break;
                    }
                } while (pointsSum < requiredPoints);

                if (perfectPointsMath)
                {
                    matchLicense = license;
                    break;
                }
                // The overshoot is by exactly one copy; taking it back leaves pointsSum below
                // requiredPoints for the next, smaller article.
                if (pointsSum > requiredPoints)
                {
                    pointsSum -= point;
                    licensesCount--;
                    // If the first copy alone overshoots, licensesCount drops to 0 and nothing is
                    // added for this article, e.g. a 5-point article when 3 points are required.
                    if (pointsSum > 0 && licensesCount > 0)
                    {
                        var sufficientLicense = new LicenseOrderArticleInfo(license, licensesCount);
                        licenses.Add(sufficientLicense);
                        licensesCount = 0;
                    }
                }
            }

            // Only an exact match leaves its article unrecorded inside the loop, so it is added
            // here.
            if (matchLicense != null)
            {
                licenses.Add(new LicenseOrderArticleInfo(matchLicense, licensesCount));
            }

            return pointsSum;
        }

        private bool IsValidArticleDemand(ILicenseDemand licenseDemand)
        {
            if (licenseDemand.IsValid())
            {
                if (licenseDemand.IsFactoryCovered)
                {
                    this._logger.DebugFormat("ArticleManager: License demand for '{0}' is covered in factory", licenseDemand?.RequiredArticleNumber ?? ("N/A"));
                    return false;
                }
                if (licenseDemand.Missing > 0)
                {
                    return true;
                }

                this._logger.DebugFormat("ArticleManager: No required licenses for '{0}' are missing ({1} missing)", licenseDemand.RequiredArticleNumber, licenseDemand.Missing);
                return false;
            }

            this._logger.DebugFormat("ArticleManager: Invalid combination of required/supplied licenses for article demand: {0}", licenseDemand?.RequiredArticleNumber ?? ("N/A"));
            return false;
        }
        /// <summary>
        /// Example: with 3 points required and articles of 5 and 2 points, the greedy pass adds 2×1
        /// and returns 2. The recursion for the remaining 1 point adds nothing and falls back to
        /// the smallest article ×1. Merging gives 2×2, which is 4 points.
        /// </summary>
        private LicenseOrderArticleInfo[] CalculateArticleInfosFromList(int requiredPoints, ILicenseArticle[] licenses)
        {
            this.LogPossibleLicenses(licenses);

            var resultLicenses = new List<LicenseOrderArticleInfo>();
            // Articles without points are dropped before sorting, largest points first, which is
            // the order CalculateWithPerfectMatch relies on.
            var sortedValidArticles = licenses.Where(l=>l.Points.HasValue).OrderByDescending(l=>l.Points.Value).ToList();
            var calculatedPoints = CalculateWithPerfectMatch(requiredPoints, sortedValidArticles, resultLicenses);
            // Recursion only follows a pass that added entries, and those always carry a positive
            // sum, so the remaining requirement shrinks each time and stays above zero.
            if (resultLicenses.Any() && calculatedPoints < requiredPoints)
            {
                var remainingLicenses = this.CalculateArticleInfosFromList(requiredPoints - calculatedPoints, licenses);
                resultLicenses.AddRange(remainingLicenses);
                // Entries from all recursion levels are merged so that each article appears once,
                // with the amounts summed.
                var sameArticles = resultLicenses.GroupBy(a=>a.Article).ToList();
                resultLicenses = new List<LicenseOrderArticleInfo>();
                foreach (var article in sameArticles)
                {
                    resultLicenses.Add(new LicenseOrderArticleInfo(article.Key, article.ToList().Sum(a => a.Amount)));
                }
            }

            // When the greedy pass adds nothing, e.g. every article alone exceeds the requirement,
            // one copy of the article with the fewest points is ordered, which overshoots.
            if(!resultLicenses.Any())
            {
                resultLicenses.Add(new LicenseOrderArticleInfo(sortedValidArticles.Last(), 1));
            }

            this.LogList(resultLicenses);
            return resultLicenses.ToArray();
        }
        private void LogList(List<LicenseOrderArticleInfo> licenses)
        {
            this._logger.Debug("Calculated result:");
            foreach (var article in licenses)
            {
                this._logger.DebugFormat("Article: {0} with {1} points will be used {2} times", article.Article.ArticleNumber, article.Article.Points, article.Amount);
            }
        }

        private void LogPossibleLicenses(ILicenseArticle[] licenses)
        {
            this._logger.Debug("Next license options are possible:");
            foreach (var license in licenses)
            {
                this._logger.DebugFormat("ArticleNumber: {0} Points: {1}", license.ArticleNumber, license.Points != null ? license.Points.Value.ToString() : "N/A");
            }
        }
    }
}
