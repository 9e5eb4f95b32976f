using DaltaRen.Shared.Infrastructure.LicenseCrypto;

namespace DaltaRen.Shared.LicenseDecrypt
{
    public class DrmCoreLicenseValidationResult
    {
        public bool IsValid { get; set; }

        public ValidationFailedReason Reason { get; set; }

        public string LicenseKey { get; set; }

        public string CustomerName { get; set; }

        public bool? IsAnonymous { get; set; }

        /// <summary>
        /// What the core read from the key; null when the key is not valid.
        /// </summary>
        public LicenseData LicenseData { get; set; }
    }
}
