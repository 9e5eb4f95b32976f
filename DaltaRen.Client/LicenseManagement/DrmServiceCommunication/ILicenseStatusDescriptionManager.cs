/*
 * Holds the license status entries, synchronizes them from the DRM service and raises an event on
 * update. It looks up a status description or status value by byte code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    internal interface ILicenseStatusDescriptionManager
    {
        event EventHandler StatusDescriptionUpdated;

        IList<LicenseStatusEntry> LicenseStatusEntries { get; }

        Task<DrmServiceSynchronizationResult> SynchronizeStatusDescriptionAsync();

        string GetStatusDescription(byte statusCode);

        string GetStatusDescription(byte statusCode, CultureInfo cultureInfo);

        /// <summary>
        /// Value lookups also take a date and time, and every lookup has an overload that takes an
        /// explicit culture.
        /// </summary>
        string GetStatusValue(byte statusCode, DateTime dateTime);

        string GetStatusValue(byte statusCode, DateTime dateTime, CultureInfo cultureInfo);
    }
}
