/*
 * One row of a license order: position, article details, amount, and the device it is for, all
 * settable.
 */
namespace DaltaRen.Client.Device.Licensing.Reporting
{
	internal class LicenseOrderEntry
	{
		public int OrderPosition { get; set; }
		public string ArticleNumber { get; set; }
		public string ArticleDescription { get; set; }
		public int AmountOfArticles { get; set; }
		public string DeviceName { get; set; }
		public string DeviceType { get; set; }
		public string Optional { get; set; }
	}
}
