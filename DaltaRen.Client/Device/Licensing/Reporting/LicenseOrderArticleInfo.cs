/*
 * Pairs a license article with an amount; both are fixed at construction and exposed read-only.
 */
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Device.Licensing.Reporting
{
	internal class LicenseOrderArticleInfo
	{
		private readonly ILicenseArticle article;
		private readonly int amount;

		public LicenseOrderArticleInfo(ILicenseArticle article, int amount)
        {
			this.article = article;
			this.amount = amount;
        }

		public ILicenseArticle Article => this.article;
		public int Amount => this.amount;
	}
}
