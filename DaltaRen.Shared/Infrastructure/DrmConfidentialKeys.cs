namespace DaltaRen.Shared.Infrastructure
{
    /// <summary>
    /// Passwords from which the client derives the keys of its encrypted files.
    /// </summary>
    public static class DrmConfidentialKeys
    {
        public const string FILE_ENCRYPTION_PASSWORD = "DaltaRen.Drm.FileEncryption.2024";

        public const string DEVELOPER_FILE_ENCRYPTION_PASSWORD = "DaltaRen.Drm.DeveloperFileEncryption.2024";
    }
}
