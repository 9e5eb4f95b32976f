namespace DaltaRen.Client.Contract.LicenseManagement
{
    public enum AddLicenseError
    {
        /// <summary>
        /// The service responded with an unexpected code
        /// </summary>
        DrmCoreRuntimeError = -1,
        /// <summary>
        /// The service responded with the 'Unknown' code
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The service responded with the 'InvalidLicense' code
        /// </summary>
        InvalidLicense = 1,
        /// <summary>
        /// Personalized license, but no interested party given
        /// </summary>
        PersonalizedLicenseWithEmptyName = 2,
        /// <summary>
        /// Personalized license, but the given interested party name is not correct (the given interested party does not match the one the license was bound to)
        /// </summary>
        PersonalizedLicenseWithWrongName = 3,
        /// <summary>
        /// The service responded with the 'DecryptionKeyError' code
        /// </summary>
        DecryptionKeyError = 10001,
        /// <summary>
        /// The service responded with the 'LicenseExists' code
        /// </summary>
        LicenseExistsInRepository = 10002,
        /// <summary>
        /// The service responded with the 'AnonymousLicenseAlreadyApplied' code
        /// </summary>
        AnonymousLicenseAlreadyUsed = 10004,
        /// <summary>
        /// The service responded with the 'LicenseIsBlocked' code
        /// </summary>
        LicenseIsBlocked = 10005,
        /// <summary>
        /// The service responded with the 'UserCanceled' code
        /// </summary>
        Cancelled = 20001,
        /// <summary>
        /// The service responded with the 'NoInternet' code
        /// </summary>
        NoInternet = 20002,
        /// <summary>
        /// The service responded with the 'RequestTimeout' code
        /// </summary>
        TimeOut = 20003,
        /// <summary>
        /// The service responded with the 'ServiceException' code
        /// </summary>
        ServiceException = 20004,
        /// <summary>
        /// An error occurred when reading/writing to the local file system or repository
        /// </summary>
        RepositoryFileIOError = 30000,

        UnnecessaryEvaluationExtensionLicense = 30001,

        UnknownError = int.MaxValue,
        BlacklistedLicense = LicenseIsBlocked,
        None = Unknown
    }
}
