/*
 * Carries the license that was re-entered to handlers of a re-entry event; the license is fixed at
 * construction.
 */
using System;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing
{
	internal class EngineeringLicenseReenteredEventArgs : EventArgs
	{
		private readonly ILicense _reenteredLicense;

		public EngineeringLicenseReenteredEventArgs(ILicense reentedLicense)
		{
			_reenteredLicense = reentedLicense;
		}

		public ILicense ReenteredLicense => _reenteredLicense;
	}
}
