/*
 * Event data for one addon's changed licensing status, with its product key copied out for direct
 * access.
 */
using System;

namespace DaltaRen.Client.Contract.Engineering
{
    public class AddonLicensingStatusChangedEventArgs : EventArgs
    {
        public Guid ProductKey { get; }

        public IAddonLicensingStatus AddonLicensingStatus { get; }

        public AddonLicensingStatusChangedEventArgs(IAddonLicensingStatus addonLicensingStatus)
        {
            AddonLicensingStatus = addonLicensingStatus;
            // Reads ProductKey from the status, so a null status throws here.
            ProductKey = addonLicensingStatus.ProductKey;
        }
    }
}
