/*
 * Wraps the core license check result in a client-side validation result. The constructor copies
 * customer, key, license data and validity, treats a missing anonymous flag as false, and
 * translates the core failure reason into the client enum. After that, only SetFailedReason can
 * change the outcome, and only toward invalid.
 */
using DaltaRen.Shared.Infrastructure.LicenseCrypto;
using DaltaRen.Shared.LicenseDecrypt;

namespace DaltaRen.Client.LicenseManagement.Validation
{
    public class LicenseValidationResult
    {
        private LicenseValidationFailedReason reason;
        private bool isValid;

        private readonly bool isAnonymous;
        private readonly string customerName;
        private readonly string licenseKey;
        private readonly LicenseData licenseData;

        public LicenseValidationResult(DrmCoreLicenseValidationResult result)
        {
            customerName = result.CustomerName;
            licenseKey = result.LicenseKey;
            // Validity is copied as given and is not matched against the reason that is set
            // further down.
            SetIsValid(result.IsValid);
            isAnonymous = result.IsAnonymous ?? default(bool);
            licenseData = result.LicenseData;
            SetReasonFromCoreValidationResult(result);
        }

        public LicenseValidationFailedReason Reason => reason;
        private void SetReason(LicenseValidationFailedReason newReason)
        {
            reason = newReason;
        }

        public bool IsValid => isValid;
        private void SetIsValid(bool valid)
        {
            isValid = valid;
        }

        public bool IsAnonymous => isAnonymous;
        public string CustomerName => customerName;
        public string LicenseKey => licenseKey;
        public LicenseData LicenseData => licenseData;

        /// <summary>
        /// One-way: None is ignored, and any other reason marks the result invalid and replaces the
        /// reason. Nothing sets IsValid back to true.
        /// </summary>
        internal void SetFailedReason(LicenseValidationFailedReason newReason)
        {
            if (newReason != LicenseValidationFailedReason.None)
            {
                SetIsValid(false);
                SetReason(newReason);
            }
        }

        private void SetReasonFromCoreValidationResult(DrmCoreLicenseValidationResult result)
        {
            switch (result.Reason)
            {
                // Both invalid and internal error become InvalidLicense, so callers cannot tell
                // them apart.
                case ValidationFailedReason.Invalid:
                case ValidationFailedReason.InternalError:
                    SetReason(LicenseValidationFailedReason.InvalidLicense);
                    break;
                case ValidationFailedReason.None:
                    SetReason(LicenseValidationFailedReason.None);
                    break;
                case ValidationFailedReason.Expired:
                case ValidationFailedReason.Blocked:
                case ValidationFailedReason.HardwareBlocked:
                case ValidationFailedReason.NotActive:
                    // The cast keeps the numeric value, so these four members need the same
                    // numbers in both enums. For example, a core value of 3 becomes whichever
                    // client member is 3.
                    SetReason((LicenseValidationFailedReason)result.Reason);
                    break;
                // Values outside the named cases: any negative number becomes DrmCoreRuntimeError,
                // and any other number, such as 42, becomes UnknownError.
                default:
                    {
                        var reasonValue = (int)result.Reason;

                        if (reasonValue < 0)
                        {
                            SetReason(LicenseValidationFailedReason.DrmCoreRuntimeError);
                        }
                        else
                        {
                            SetReason(LicenseValidationFailedReason.UnknownError);
                        }
                    }
                    break;
            }
        }
    }
}
