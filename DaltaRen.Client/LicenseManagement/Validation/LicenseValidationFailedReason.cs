/*
 * Validation failure reasons, grouped by value range: zero for none, small values for license
 * content problems, values from 10001 up for decryption, usage and block states, and values from
 * 20001 up for cancellation and connectivity.
 */
using System;

namespace DaltaRen.Client.LicenseManagement.Validation
{
    public enum LicenseValidationFailedReason
    {
        /// <summary>
        /// Indicate the DRMCore.dll failed to run validation operation. Only used for exception tolerant program structure
        /// </summary>
        [Obsolete("This enum is for exception tolerant program structure, will be removed after refactoring. DRM client internal only!")]
        DrmCoreRuntimeError = -1,

        None = 0,
        InvalidLicense = 1,
        PersonalizedLicenseWithEmptyName = 2,
        PersonalizedLicenseWithWrongName = 3,
        DecryptionKeyError = 10001,
        AnonymousLicenseAlreadyUsed = 10004,
        LicenseIsBlocked = 10005,

        Cancelled = 20001,
        NoInternet = 20002,
        TimeOut = 20003,
        ServiceException = 20004,

        /// <summary>
        /// Sits at int.MaxValue, so it stays above every other code in the enum.
        /// </summary>
        [Obsolete("Should only be used for legacy program with exception throwing protocol")]
        UnknownError = int.MaxValue,
    }
}
