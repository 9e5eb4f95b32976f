using System.Collections.Generic;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile
{
    /// <summary>
    /// A named group of firmware versions, given as ranges of release indexes.
    /// </summary>
    public class Group
    {
        public string Name { get; internal set; }

        public IList<VersionRange> VersionRanges { get; internal set; }
    }
}
