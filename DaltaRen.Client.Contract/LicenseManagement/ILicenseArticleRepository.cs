using System;
using System.Collections.Generic;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// FindLicenseArticle returns one article for a number; FindLicenseArticles returns every
    /// article of a product code.
    /// </summary>
    public interface ILicenseArticleRepository
    {
        ILicenseArticle FindLicenseArticle(string articleNumber);
        ILicenseArticle[] FindLicenseArticles(short productCode);

        /// <summary>
        /// Starts reload of the articles.
        /// When the reload is completed, raises the 'LicenseArticleRepositoryUpdated' event.
        /// </summary>
        void ReloadLicenseArticles();

        /// <summary>
        /// Right after ReloadLicenseArticles returns, this may still hold the old articles, so wait
        /// for LicenseArticleRepositoryUpdated.
        /// </summary>
        IReadOnlyCollection<ILicenseArticle> AllLicenseArticles { get; }

        event EventHandler LicenseArticleRepositoryUpdated;
    }
}
