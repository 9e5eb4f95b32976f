using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage
{
    /// <summary>
    /// The content of the control file of an update package:
    /// <code>
    /// &lt;FirmwareUpdateFile StructureVersion="1.0" Revision="1" System="Series750"&gt;
    ///   &lt;FirmwareDescription SoftwareRevision="03.06.00(16)" ReleaseIndex="16"&gt;
    ///     &lt;AssociatedFiles&gt;&lt;File Name="firmware.img" TargetPath="/home/fwupdate/firmware.img"/&gt;&lt;/AssociatedFiles&gt;
    ///   &lt;/FirmwareDescription&gt;
    ///   &lt;Group Name="older"&gt;&lt;VersionRange&gt;-15&lt;/VersionRange&gt;&lt;/Group&gt;
    ///   &lt;Article OrderNo="750-8202" HardwareReleaseIndex="0-99"&gt;
    ///     &lt;Upgrade&gt;&lt;GroupRef RefID="older"/&gt;&lt;/Upgrade&gt;&lt;Downgrade/&gt;
    ///   &lt;/Article&gt;
    /// &lt;/FirmwareUpdateFile&gt;
    /// </code>
    /// </summary>
    public class UpdatePackageControlFileInfo : IUpdatePackageControlFileInfo
    {
        public Version StructureVersion { get; private set; }

        public uint Revision { get; private set; }

        public string System { get; private set; }

        public FirmwareDescription FirmwareDescription { get; private set; }

        public IList<Article> Articles { get; private set; }

        public IList<Group> Groups { get; private set; }

        internal static UpdatePackageControlFileInfo Parse(Stream controlFile)
        {
            var root = XDocument.Load(controlFile).Root;
            if (root == null || root.Name.LocalName != Constants.FIRMWARE_UPDATE_FILE)
            {
                throw new InvalidDataException(string.Format("The control file has no {0} element.", Constants.FIRMWARE_UPDATE_FILE));
            }

            var description = root.Element(Constants.FIRMWARE_DESCRIPTION);
            return new UpdatePackageControlFileInfo
            {
                StructureVersion = Version.Parse((string)root.Attribute(Constants.STRUCTURE_VERSION)),
                Revision = (uint)root.Attribute(Constants.REVISION),
                System = (string)root.Attribute(Constants.SYSTEM),
                FirmwareDescription = new FirmwareDescription
                {
                    SoftwareRevision = (string)description.Attribute(Constants.SOFTWARE_REVISION),
                    ReleaseIndex = (uint?)description.Attribute(Constants.RELEASE_INDEX) ?? Constants.MIN_RELEASE_INDEX,
                    AssociatedFiles = description.Elements(Constants.ASSOCIATED_FILES).Elements(Constants.FILE)
                        .Select(file => new AssociatedFile { Name = (string)file.Attribute(Constants.NAME), TargetPath = (string)file.Attribute(Constants.TARGET_PATH) })
                        .ToList()
                },
                Groups = root.Elements(Constants.GROUP)
                    .Select(group => new Group
                    {
                        Name = (string)group.Attribute(Constants.NAME),
                        VersionRanges = group.Elements(Constants.VERSION_RANGE).Select(range => VersionRange.Parse(range.Value)).ToList()
                    })
                    .ToList(),
                Articles = root.Elements(Constants.ARTICLE)
                    .Select(article => new Article
                    {
                        OrderNo = ((string)article.Attribute(Constants.ORDER_NO)).Trim(),
                        HardwareReleaseIndex = VersionRange.Parse((string)article.Attribute(Constants.HARDWARE_RELEASE_INDEX) ?? "-"),
                        Upgrade = GroupRefs(article.Element(Constants.UPGRADE)),
                        Downgrade = GroupRefs(article.Element(Constants.DOWNGRADE))
                    })
                    .ToList()
            };
        }

        private static IList<string> GroupRefs(XElement section)
        {
            return section == null
                ? new List<string>()
                : section.Elements(Constants.GROUP_REF).Select(groupRef => (string)groupRef.Attribute(Constants.REF_ID)).ToList();
        }
    }
}
