using System;
using System.Collections.Generic;
using System.Linq;

using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Extensions
{
    /// <summary>
    /// Provides additional operations on typed ILicense collections
    /// </summary>
    public static class LicenseCollectionOperationExtensions
    {
        /// <summary>
        /// Removes the given license from the collection.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="licenseToRemove">The license to remove.</param>
        public static void RemoveLicense(this ICollection<ILicense> collection, ILicense licenseToRemove)
        {
            // Only the first license with the same key is removed. The break ends the loop right
            // after Remove, so the enumerator is never advanced over the changed collection.
            foreach (var license in collection)
            {
                if (license.IsTheSameLicense(licenseToRemove.LicenseKey))
                {
                    collection.Remove(license);
                    break;
                }
            }
        }

        /// <summary>
        /// Removes all matching licenses from the collection.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="condition">The condition to match licenses to be removed.</param>
        public static void RemoveLicenses(this ICollection<ILicense> collection, Func<ILicense, bool> condition)
        {
            // Walking from the last index down keeps the indices still to be visited unchanged
            // after a removal. An empty collection skips the loop.
            for (var i = collection.Count - 1; i >= 0; i--)
            {
                var license = collection.ElementAt(i);
                if (condition(license))
                {
                    collection.Remove(license);
                }
            }
        }
    }
}
