/*
 * Looks up a localized string by key for an explicitly given culture rather than the current UI
 * culture.
 */
using DaltaRen.Client.Resources;
using System.Globalization;

namespace DaltaRen.Client.Resources
{
	internal static class LocalizationResourcesHelper
	{
		public static string GetLocalizedText(string key, CultureInfo targetCulture) =>
			LocalizationResources.ResourceManager.GetString(key, targetCulture);
	}
}
