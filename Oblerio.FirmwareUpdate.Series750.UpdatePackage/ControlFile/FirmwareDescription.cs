using System.Collections.Generic;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile
{
    /// <summary>
    /// The description of the firmware the update package installs.
    /// </summary>
    public class FirmwareDescription
    {
        /// <summary>
        /// Gets the software revision of the firmware, e.g. 03.06.00(16).
        /// </summary>
        public string SoftwareRevision { get; internal set; }

        /// <summary>
        /// Gets the release index of the firmware.
        /// </summary>
        public uint ReleaseIndex { get; internal set; }

        /// <summary>
        /// Gets the files uploaded to the device.
        /// </summary>
        public IList<AssociatedFile> AssociatedFiles { get; internal set; }
    }
}
