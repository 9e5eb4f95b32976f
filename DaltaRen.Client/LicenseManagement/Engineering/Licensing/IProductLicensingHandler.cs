/*
 * Exposes the current product licensing status and an event raised when it changes.
 */
using DaltaRen.Client.Contract.Engineering;
using System;

namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing
{
    internal interface IProductLicensingHandler
    {
        IProductLicensingStatus CurrentProductLicensingStatus { get; }
        event EventHandler ProductLicensingStatusChanged;
    }
}
