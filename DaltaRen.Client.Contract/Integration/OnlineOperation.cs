namespace DaltaRen.Client.Contract.Integration
{
    /// <summary>
    /// Represents a DRM online operation.
    /// </summary>
    public enum OnlineOperation
    {
        /// <summary>
        /// Verify anonymous license online.
        /// </summary>
        VerifyAnonymousLicense,

        /// <summary>
        /// Delete anonymous license online(get away and send back)
        /// </summary>
        DeleteAnonymousLicense,

        /// <summary>
        /// License transfer, acquire or release licenses.
        /// </summary>
        LicenseTransfer,

        CheckLicense = VerifyAnonymousLicense
    }

}
