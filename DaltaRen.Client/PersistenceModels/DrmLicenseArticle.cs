using System;
using System.Collections.Generic;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.PersistenceModels
{
    /// <summary>Enty für eine Dateibasierte Zwischenspeicherung die Liseninformationen </summary>
    [Serializable]
    public class DrmLicenseArticle
    {
        /// <summary>
        /// Holds DateTime.MinValue until set, which marks a cache that was never updated.
        /// </summary>
        private DateTime _lastUpdateDateTime;
        /// <summary>
        /// Has no initializer, so ArticleEntries is null until assigned, and readers must handle
        /// that.
        /// </summary>
        private List<LicenseArticleEntry> _articleEntries;

        /// <summary>Gets or sets den Zeitpunkt der letzten Aktualisierung.</summary>
        public DateTime LastUpdateDateTime
        {
            get => _lastUpdateDateTime;
            set => _lastUpdateDateTime = value;
        }

        /// <summary>Gets or sets die Liste der LicenseArticle.</summary>
        public List<LicenseArticleEntry> ArticleEntries
        {
            get => _articleEntries;
            set => _articleEntries = value;
        }
    }
}
