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
            foreach (var ennLicenseDemand in deviceLicenseDemandInfo.LicenseDemands)
            {
                if (ennLicenseDemand.IsFactoryCovered)
                {
                    count += GetFactoryCoverageCount(ennLicenseDemand);
                }
                else if (ennLicenseDemand.LicensesAssignments != null)
                {
                    count += ennLicenseDemand.LicensesAssignments.Count;
                }

                if (count >= 10)
                    return true;
            }
            return false;
        }

        private static int GetFactoryCoverageCount(ILicenseDemand ennLicenseDemand)
		{
            if (ennLicenseDemand.LicensesAssignments == null || !ennLicenseDemand.LicensesAssignments.Any())
                return 1;

            if (ennLicenseDemand.LicensesAssignments.Count == 1)
                return 1;

            return ennLicenseDemand.LicensesAssignments.Count;
        }
    }
}
