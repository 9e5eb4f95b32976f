namespace DaltaRen.Client.Contract.Integration
{
    using System;

    /// <summary>
    /// Contains environment information.
    /// </summary>
    public interface IEnvironment
    {
        /// <summary>
        /// Gets a value indicating whether this instance can contact DRM online service.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can contact online service; otherwise, <c>false</c>.
        /// </value>
        bool CanContactOnlineService { get; }

        /// <summary>
        /// Gets the license repository data folder.
        /// Data Root Folder
        /// </summary>
        string LicenseRepositoryDataFolder { get; }

        /// <summary>
        /// Gets the DRM runtime folder.
        /// </summary>
        string DrmRuntimeFolder { get; }

        /// <summary>
        /// Get the public key bytes
        /// </summary>
        /// <value>The public key bytes</value>
        byte[] PublicKeyBytes { get; }

        /// <summary>
        /// Gets the application ID Guid
        /// </summary>
        /// <value>The public application id</value>
        Guid ApplicationId { get; }

        /// <summary>
        /// timeout until the file read lock of the license repository is released
        /// </summary>
        int? DrmFileLockTimeout { get; }

        /// <summary>
        /// Request the agreement for online operation required by the product.
        /// </summary>
        /// <param name="onlineOperation">The online operation description.</param>
        /// <returns><c>true</c> if the user agree; otherwise <c>false</c>.</returns>
        bool RequestOnlineOperationAgreement(OnlineOperation onlineOperation);
    }
}
