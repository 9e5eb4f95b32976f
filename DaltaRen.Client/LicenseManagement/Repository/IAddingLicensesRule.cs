/*
 * Checks a batch of license validation results against a rule and returns a collection of
 * add-license error details.
 */
using System.Collections.Generic;
using DaltaRen.Client.LicenseManagement.Validation;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    internal interface IAddingLicensesRule
    {
        ICollection<AddLicenseErrorDetail> ValidateLicenses(
            IReadOnlyCollection<LicenseValidationResult> currentValidationResults);
    }
}
