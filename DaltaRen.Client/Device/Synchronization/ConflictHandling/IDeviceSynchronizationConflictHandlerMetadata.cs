namespace DaltaRen.Client.Device.Synchronization.ConflictHandling
{
    /// <summary>
    /// Define meta data requirement for <c>IDeviceSynchronizationConflictHandler</c>, used for order sorting
    /// </summary>
    public interface IDeviceSynchronizationConflictHandlerMetadata
    {
        /// <summary>
        /// This value suggests the execute order of its handlers. Larger value will execute the handler first
        /// </summary>
        uint ExecutionOrder { get; }
    }
}
