/*
 * Carries the activation details of a batch of licenses to event handlers. The constructor copies
 * the sequence into an array, so later changes to the source do not show here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
    public class LicensesActivatedEventArgs : EventArgs
    {
        #region Private Fields

        private readonly IReadOnlyCollection<LicenseActivationInfo> licenseActivationInfos;

        #endregion Private Fields

        #region Public Properties
        public IReadOnlyCollection<LicenseActivationInfo> LicenseActivationInfos => licenseActivationInfos;

        #endregion Public Properties

        #region Constructors

        public LicensesActivatedEventArgs(IEnumerable<LicenseActivationInfo> licenseActivationInfos)
        {
            // Enumerates the source once; a null source makes ToArray throw.
            this.licenseActivationInfos = licenseActivationInfos.ToArray();
        }

        #endregion Constructors
    }
}
