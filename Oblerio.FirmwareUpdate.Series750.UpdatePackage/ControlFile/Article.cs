using System.Collections.Generic;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile
{
    /// <summary>
    /// A device article the update package supports.
    /// </summary>
    public class Article
    {
        /// <summary>
        /// Gets the order number of the article.
        /// </summary>
        public string OrderNo { get; internal set; }

        /// <summary>
        /// Gets the hardware release indexes the article entry applies to.
        /// </summary>
        public VersionRange HardwareReleaseIndex { get; internal set; }

        /// <summary>
        /// Gets the names of the groups of firmware versions an upgrade is allowed from.
        /// </summary>
        public IList<string> Upgrade { get; internal set; }

        /// <summary>
        /// Gets the names of the groups of firmware versions a downgrade is allowed from.
        /// </summary>
        public IList<string> Downgrade { get; internal set; }
    }
}
