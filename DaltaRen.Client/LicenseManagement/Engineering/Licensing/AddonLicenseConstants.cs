namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing
{
    internal static class AddonLicenseConstants
    {
        /// <summary>
        /// A short article number is the leading part of a 19 digit article number, at least its 3 digit product code.
        /// </summary>
        public const string ShortArticleNumberRegex = "^[0-9]{3,18}$";
    }
}
