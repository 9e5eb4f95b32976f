namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    /// <summary>
    /// Result codes the client itself gives when a service call did not complete.
    /// </summary>
    public enum TaskResult
    {
        ClientUserAborted = 1,
        Failed = 2,
        Timeout = 3,
        CommunicationError = 4
    }
}
