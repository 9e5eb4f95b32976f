/*
 * Publishes an asynchronous event with event args when an engineering license is re-entered.
 */
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing
{
    internal interface IReenterEngineeringLicenseHandler
    {
        event AsyncEventHandler<EngineeringLicenseReenteredEventArgs> EngineeringLicenseReentered;
    }
}
