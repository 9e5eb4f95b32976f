using System;
using System.Collections.Generic;
using System.IO;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage
{
    /// <summary>
    /// The IUpdatePackage interface.
    /// </summary>
    public interface IUpdatePackage : IDisposable
    {
        /// <summary>
        /// Loads the update package from a file.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        void Load(string filePath);

        /// <summary>
        /// Loads the package update from a stream.
        /// </summary>
        /// <param name="fileStream">
        /// The stream of the update package.
        /// </param>
        void Load(Stream fileStream);

        /// <summary>
        /// Gets the control file information.
        /// </summary>
        /// <returns>
        /// The control file information.
        /// </returns>
        IUpdatePackageControlFileInfo GetControlFileInfo();

        /// <summary>
        /// Gets a stream of the control file.
        /// </summary>
        /// <returns>
        /// The stream of the control file.
        /// </returns>
        Stream GetControlFileStream();

        /// <summary>
        /// Gets a list of the associated file information.
        /// </summary>
        /// <returns>
        /// The list of the associated file information.
        /// </returns>
        IList<AssociatedFile> GetAssociatedFiles();

        /// <summary>
        /// Gets the stream of a file.
        /// </summary>
        /// <param name="filename">
        /// The file name.
        /// </param>
        /// <returns>
        /// The stream of the file.
        /// </returns>
        Stream GetFileStream(string filename);

        /// <summary>
        /// Gets a stream of a file.
        /// </summary>
        /// <param name="file">
        /// The file.
        /// </param>
        /// <returns>
        /// The stream of the file.
        /// </returns>
        Stream GetFileStream(AssociatedFile file);

        /// <summary>
        /// Gets a list of all supported order numbers.
        /// </summary>
        /// <returns>
        /// The list of order numbers.
        /// </returns>
        IList<string> GetArticleOrderNumbers();

        /// <summary>
        /// Checks whether the update package allows a upgrade for a specified firmware version.
        /// </summary>
        /// <param name="orderNumber">
        /// The order number of a device.
        /// </param>
        /// <param name="softwareRevision">
        /// The software revision on the device.
        /// </param>
        /// <param name="hardwareReleaseIndex">
        /// The harware release index.
        /// </param>
        /// <returns>
        /// True, if allowed, otherwise false.
        /// </returns>
        bool AllowsUpgrade(string orderNumber, string softwareRevision, string hardwareReleaseIndex);

        /// <summary>
        /// Checks whether the update package allows a downgrade for a specified firmware version.
        /// </summary>
        /// <param name="orderNumber">
        /// The order number of a device.
        /// </param>
        /// <param name="softwareRevision">
        /// The software revision on the device.
        /// </param>
        /// <param name="hardwareReleaseIndex">
        /// The harware release index.
        /// </param>
        /// <returns>
        /// True, if allowed, otherwise false.
        /// </returns>
        bool AllowsDowngrade(string orderNumber, string softwareRevision, string hardwareReleaseIndex);
    }
}
