namespace DaltaRen.Client
{
    /// <summary>
    /// The names of the DRM client's folder and of the files it keeps in its repository folder.
    /// </summary>
    internal static class OblerioConstants
    {
        public const string ClientFolderName = "Client";
        public const string LicenseRepositoryFileName = "Licenses.xml";
        public const string ProductEvaluationRepositoryFileName = "ProductEvaluation.xml";
        public const string AddonEvaluationRepositoryFileName = "AddonEvaluation.xml";
        public const string PublicKeyFileName = "PublicKey.xml";
        public const string LicenseStatusChangedTrackFileName = "LicenseStatusTrack.dat";
        public const string LicenseStatusDescriptionFileName = "LicenseStatusDescriptions.xml";
        public const string LicenseArticleRepositoryFileName = "LicenseArticles.xml";
        public const string LicenseBlacklistFileName = "LicenseBlacklist.xml";
    }

    internal static class ClientConstants
    {
        /// <summary>
        /// The format of dates shown in licence status texts.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd";
    }
}
