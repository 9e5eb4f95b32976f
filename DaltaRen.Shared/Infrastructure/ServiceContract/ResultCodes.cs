namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    /// <summary>
    /// Result codes of <see cref="SynchronizeLicenseStatusResult"/>.
    /// </summary>
    public static class ResultCodes
    {
        public const int Success = 0;
    }
}
