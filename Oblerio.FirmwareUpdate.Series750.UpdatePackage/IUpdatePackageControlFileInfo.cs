using System;
using System.Collections.Generic;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage
{
    /// <summary>
    /// Read-only view of a parsed control file, since every member is get-only. Revision is a uint,
    /// so it is never negative. StructureVersion is a System.Version, not text.
    /// </summary>
    public interface IUpdatePackageControlFileInfo
    {
        /// <summary>
        /// Gets the structure version of the copntrol file.
        /// </summary>
        Version StructureVersion { get; }

        /// <summary>
        /// Gets the revision number of the update package.
        /// </summary>
        uint Revision { get; }

        /// <summary>
        /// Gets the for the update package relevant system.
        /// </summary>
        string System { get; }

        /// <summary>
        /// Gets a description of the firmware.
        /// </summary>
        FirmwareDescription FirmwareDescription { get; }

        /// <summary>
        /// Gets a list of all supported articles.
        /// </summary>
        IList<Article> Articles { get; }

        /// <summary>
        /// Gets a list of all supported versions of firmware.
        /// </summary>
        IList<Group> Groups { get; }
    }
}
