/*
 * Holds the fixed text and limits of the update package control file: the names of its XML
 * elements and attributes, the bounds of a release index, and the character that splits a version
 * range into its two ends.
 */
using System;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile
{
    /// <summary>
    /// The constants used in the control file.
    /// </summary>
    internal static class Constants
    {
        // XML tag strings
        public const string FIRMWARE_UPDATE_FILE = "FirmwareUpdateFile";
        /// <summary>
        /// Element names. The strings are compared as spelled, so a change here changes which tags
        /// a control file must use.
        /// </summary>
        public const string FIRMWARE_DESCRIPTION = "FirmwareDescription";
        public const string ASSOCIATED_FILES = "AssociatedFiles";
        public const string FILE = "File";
        public const string ARTICLE = "Article";
        public const string GROUP = "Group";
        public const string UPGRADE = "Upgrade";
        public const string DOWNGRADE = "Downgrade";
        public const string VERSION_RANGE = "VersionRange";
        public const string GROUP_REF = "GroupRef";

        // Attribute strings
        public const string HARDWARE_RELEASE_INDEX = "HardwareReleaseIndex";
        public const string NAME = "Name";
        public const string ORDER_NO = "OrderNo";
        public const string REVISION = "Revision";
        public const string RELEASE_INDEX = "ReleaseIndex";
        public const string REF_ID = "RefID";
        public const string SYSTEM = "System";
        /// <summary>
        /// STRUCTURE_VERSION, REVISION and SYSTEM share their names with properties of
        /// IUpdatePackageControlFileInfo.
        /// </summary>
        public const string STRUCTURE_VERSION = "StructureVersion";
        public const string SOFTWARE_REVISION = "SoftwareRevision";
        public const string TYPE = "Type";
        public const string TARGET_PATH = "TargetPath";

        // Size limitations
        public const uint MIN_RELEASE_INDEX = 0;
        /// <summary>
        /// The two ends, 0 and 99, of the range for a release index. Both are unsigned, so no
        /// negative index can be expressed.
        /// </summary>
        public const uint MAX_RELEASE_INDEX = 99;

        // Character limitations
        public const char VERSION_RANGE_SEPARATOR = '-';
    }
}
