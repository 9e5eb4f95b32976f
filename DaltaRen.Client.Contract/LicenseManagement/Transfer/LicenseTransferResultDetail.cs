namespace DaltaRen.Client.Contract.LicenseManagement.Transfer
{
    /// <summary>
    /// The result of a license transfer operation
    /// </summary>
    /// <typeparam name="TError"></typeparam>
    public class LicenseTransferResultDetail<TError>
    {
        private readonly TError _error;

        /// <summary>
        /// Gets the license key
        /// </summary>
        public string LicenseKey { get; }

        /// <summary>
        /// Gets a value indicating whether the license transfer was successful
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// Gets the error value. It is available only if the transfer failed, otherwise <c>null</c> will be returned 
        /// </summary>
        public TError Error => _error;

        /// <summary>
        /// Initializes a new instance for a successful license transfer
        /// </summary>
        public LicenseTransferResultDetail(string licenseKey)
        {
            LicenseKey = licenseKey;
            IsSuccess = true;
            // default(TError) is null for reference types but a zero value for value types. Check
            // IsSuccess rather than Error to detect failure.
            _error = default(TError);
        }

        /// <summary>
        /// Initializes a new instance for a failed license transfer
        /// </summary>
        public LicenseTransferResultDetail(string licenseKey, TError error)
        {
            LicenseKey = licenseKey;
            IsSuccess = false;
            // A failed transfer may still carry a null or default error. IsSuccess alone marks the
            // failure.
            _error = error;
        }
    }
}
