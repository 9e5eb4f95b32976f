using System.Globalization;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Lookup data for one article number, shared by every license that has that number.
    /// </summary>
    public interface ILicenseArticle
    {
        string ArticleNumber { get; }

        string ArticleDescription { get; }

        bool IsFlexible { get; }

        byte TypeCode { get; }

        bool IsAnonymous { get; }

        bool IsTimeLimited { get; }

        /// <summary>
        /// ValidTime, MultiplicityCode and Points are nullable, so check HasValue before reading
        /// Value, or an InvalidOperationException is thrown.
        /// </summary>
        short? ValidTime { get; }

        short ValueCode { get; }

        bool Display { get; }

        bool Transferable { get; }

        short AmountOfLicenseKeys { get; }

        byte? MultiplicityCode { get; }

        short? Points { get; }

        byte LicenseTypeId { get; }

        short ProductCode { get; }

        string LicenseTypeDescription { get; }

        string MultiplicityDescription { get; }

        string ProductDescription { get; }

        string ManufacturerDescription { get; }


        /// <summary>
        /// The Get... methods take an explicit culture, while the plain description properties take
        /// none.
        /// </summary>
        string GetLocalizedArticleDescription(CultureInfo cultureInfo);

        string GetLocalizedLicenseTypeDescription(CultureInfo cultureInfo);

        string GetLocalizedMultiplicityDescription(CultureInfo cultureInfo);

        string GetLocalizedProductDescription(CultureInfo cultureInfo);

        string GetLocalizedManufacturerDescription(CultureInfo cultureInfo);
    }
}
