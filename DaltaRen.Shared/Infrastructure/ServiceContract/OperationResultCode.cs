namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    /// <summary>
    /// Result codes of <see cref="GetLicenseArticleCatalogueResponse"/>.
    /// </summary>
    public static class OperationResultCode
    {
        public const int Ok = 0;

        /// <summary>
        /// The catalogue has not changed since the requested date.
        /// </summary>
        public const int NoChanges = 100;
    }
}
