namespace DaltaRen.Client.Bootstrapping.Integration
{
    using System;
    using DaltaRen.Client.Contract.Integration;

    /// <summary>
    /// Fallback: no article number, expiration mode off, and the latest possible expiration date.
    /// </summary>
    internal class EmptyProductLicenseRequirement : IProductLicenseRequirement
    {
        public string ShortArticleNumber => string.Empty;

        public bool IsExpirationDateMode => false;

        public DateTime ExpirationDate => DateTime.MaxValue;
    }
}
