namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    /// <summary>
    /// Error codes the licence service answers with.
    /// </summary>
    public static class DrmServiceErrorCode
    {
        /// <summary>
        /// The client may not change the licences of the tracks it sent.
        /// </summary>
        public const int ClientTrackAccessDenied = 40001;
    }
}
