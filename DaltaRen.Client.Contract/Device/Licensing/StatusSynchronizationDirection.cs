namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// The direction of the assignment status synchronization.
    /// </summary>
    public enum StatusSynchronizationDirection
    {
        /// <summary>
        /// Synchronize in both directions.
        /// </summary>
        Bidirectional = 0,

        /// <summary>
        /// Synchronize from the repository to the project.
        /// </summary>
        RepositoryToProject = 1,
    }
}
