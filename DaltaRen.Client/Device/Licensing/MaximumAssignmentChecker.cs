/*
 * Decides whether a device's demands together have reached ten assignments. The check stops at the
 * first demand where the running count gets there, and a device with no demand list returns false.
 */
using System.ComponentModel.Composition;
using System.Linq;

using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Device.Licensing
{
    [Export(typeof(IMaximumAssignmentChecker))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MaximumAssignmentChecker : IMaximumAssignmentChecker
    {
        public bool HasReachedMaximum(IDeviceLicenseDemandInfo deviceLicenseDemandInfo)
        {
            if (deviceLicenseDemandInfo?.LicenseDemands == null) return false;

            var count = 0;
            foreach (var licenseDemand in deviceLicenseDemandInfo.LicenseDemands)
            {
                if (licenseDemand.IsFactoryCovered)
                {
                    // A factory-covered demand counts as at least one, even with no assignments;
                    // for example, none or one assignment counts 1, and three count 3.
                    count += GetFactoryCoverageCount(licenseDemand);
                }
                else if (licenseDemand.LicensesAssignments != null)
                {
                    count += licenseDemand.LicensesAssignments.Count;
                }

                // The count is checked after each demand; for example, demands with 4, 4 and 3
                // assignments return true at the third.
                if (count >= 10)
                    return true;
            }
            return false;
        }

        private static int GetFactoryCoverageCount(ILicenseDemand licenseDemand)
		{
            if (licenseDemand.LicensesAssignments == null || !licenseDemand.LicensesAssignments.Any())
                return 1;

            if (licenseDemand.LicensesAssignments.Count == 1)
                return 1;

            return licenseDemand.LicensesAssignments.Count;
        }
    }
}
