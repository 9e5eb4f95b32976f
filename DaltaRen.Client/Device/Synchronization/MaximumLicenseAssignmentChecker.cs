/*
 * Decides whether a synchronization would leave more than ten licenses on the physical device.
 */
using System.ComponentModel.Composition;

namespace DaltaRen.Client.Device.Synchronization
{
    [Export(typeof(IMaximumLicenseAssignmentChecker))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class MaximumLicenseAssignmentChecker : IMaximumLicenseAssignmentChecker
    {
        private const int MAXIMUM_LICENSES_COUNT = 10;

        /// <summary>
        /// Example: 8 on device + 4 to assign − 1 to remove = 11 &gt; 10, so true; exactly 10 gives
        /// false.
        /// </summary>
        public bool CheckIfExceedMaximumCount(DeviceSynchronizationProcessInfo processInfo) 
            => processInfo.PhysicalDeviceLicensingInfo.Licenses.Count + processInfo.DeviceLicensesAdjustment.LicensesToAssign.Count - processInfo.DeviceLicensesAdjustment.LicensesToRemove.Count > MAXIMUM_LICENSES_COUNT;
    }
}
