namespace DaltaRen.Client.Contract.LicenseManagement
{
    public enum DeleteLicenseError
    {
        /// <summary>
        /// The service responded with the 'Unknown' code
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The service responded with the 'CanceledByClient' code
        /// </summary>
        CancelledByClient = 1,
        /// <summary>
        /// The service responded with the 'LicenseNotExist' code
        /// </summary>
        NotExist = 2,
        /// <summary>
        /// The service responded with the 'LicenseNontransferable' code
        /// </summary>
        NotTransferable = 3,
        /// <summary>
        /// The service responded with the 'LicenseInUse' code
        /// </summary>
        InUse = 4,
        /// <summary>
        /// Default constant for the same named service response
        /// </summary>
        CannotDeactivate = 10001,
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

        IntegratorIsNotAllowedToDeleteLicense = 40001
    }
}
