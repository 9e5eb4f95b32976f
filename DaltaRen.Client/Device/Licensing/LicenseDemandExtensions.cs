/*
 * Treats a demand as covered once nothing is missing, including over-assignment.
 */
using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Device.Licensing
{
	public static class LicenseDemandExtensions
	{
		public static bool IsCovered(this ILicenseDemand licenseDemand)
		{
			return licenseDemand.Missing <= 0;
		}
	}
}
