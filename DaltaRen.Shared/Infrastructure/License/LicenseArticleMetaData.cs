using System;
using System.Globalization;

namespace DaltaRen.Shared.Infrastructure.License
{
    /// <summary>
    /// The attributes an article number carries.
    /// </summary>
    /// <remarks>
    /// An article number is 19 decimal digits (the <see cref="ulong"/> of <c>LicenseData.ArticleNumber</c>,
    /// zero-padded), read from the left:
    /// <code>
    /// digits  field
    /// 0-2     ProductCode
    /// 3-4     TypeCode (see LicenseHelper)
    /// 5       1 = flexible, 0 = explicit
    /// 6-8     ValueCode
    /// 9-10    Points (00 = none)
    /// 11      1 = anonymous
    /// 12      1 = displayed
    /// 13      1 = transferable
    /// 14      MultiplicityCode (0 = none)
    /// 15      AmountOfLicenseKeys
    /// 16-18   ValidTime in days (000 = not time-limited)
    /// </code>
    /// A short article number is a leading part of it (e.g. the product code, or product and type code).
    /// </remarks>
    public class LicenseArticleMetaData
    {
        internal const int Length = 19;

        private LicenseArticleMetaData()
        {
        }

        public string ArticleNumber { get; private set; }

        public bool IsFlexible { get; private set; }

        public byte TypeCode { get; private set; }

        public short ProductCode { get; private set; }

        public short ValueCode { get; private set; }

        public short? Points { get; private set; }

        public bool IsAnonymous { get; private set; }

        public bool Display { get; private set; }

        public bool Transferable { get; private set; }

        public byte? MultiplicityCode { get; private set; }

        public short AmountOfLicenseKeys { get; private set; }

        public bool IsTimeLimited => ValidTime.HasValue;

        public short? ValidTime { get; private set; }

        /// <exception cref="FormatException">The article number does not have the format above.</exception>
        public static LicenseArticleMetaData Parse(string articleNumber)
        {
            if (!LicenseArticleHelper.IsLegalArticleFormat(articleNumber))
            {
                throw new FormatException("'" + articleNumber + "' is not an article number.");
            }

            short Field(int start, int length) => short.Parse(articleNumber.Substring(start, length), CultureInfo.InvariantCulture);
            short? OptionalField(int start, int length) => Field(start, length) == 0 ? (short?)null : Field(start, length);

            return new LicenseArticleMetaData
            {
                ArticleNumber = articleNumber,
                ProductCode = Field(0, 3),
                TypeCode = (byte)Field(3, 2),
                IsFlexible = Field(5, 1) == 1,
                ValueCode = Field(6, 3),
                Points = OptionalField(9, 2),
                IsAnonymous = Field(11, 1) == 1,
                Display = Field(12, 1) == 1,
                Transferable = Field(13, 1) == 1,
                MultiplicityCode = (byte?)OptionalField(14, 1),
                AmountOfLicenseKeys = Field(15, 1),
                ValidTime = OptionalField(16, 3)
            };
        }
    }
}
