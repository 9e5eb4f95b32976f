namespace DaltaRen.Shared.Infrastructure.LicenseCrypto
{
    /// <summary>
    /// What the licence-decryption core reads from a valid licence key.
    /// </summary>
    public class LicenseData
    {
        public ulong ArticleNumber { get; set; }

        public long SerialNumber { get; set; }
    }
}
