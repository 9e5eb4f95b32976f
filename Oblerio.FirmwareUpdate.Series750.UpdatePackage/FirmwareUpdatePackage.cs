using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage
{
    /// <summary>
    /// An update package: a zip archive holding the control file <see cref="ControlFileName"/> and the associated files.
    /// </summary>
    public class FirmwareUpdatePackage : IUpdatePackage
    {
        public const string ControlFileName = "ControlFile.xml";

        private ZipArchive _archive;
        private UpdatePackageControlFileInfo _controlFileInfo;

        public void Load(string filePath)
        {
            using (var file = File.OpenRead(filePath))
            {
                Load(file);
            }
        }

        public void Load(Stream fileStream)
        {
            var content = new MemoryStream();
            fileStream.CopyTo(content);
            Dispose();
            _archive = new ZipArchive(content, ZipArchiveMode.Read);
            using (var controlFile = GetControlFileStream())
            {
                _controlFileInfo = UpdatePackageControlFileInfo.Parse(controlFile);
            }
        }

        public IUpdatePackageControlFileInfo GetControlFileInfo()
        {
            return _controlFileInfo;
        }

        public Stream GetControlFileStream()
        {
            return GetFileStream(ControlFileName);
        }

        public IList<AssociatedFile> GetAssociatedFiles()
        {
            return _controlFileInfo.FirmwareDescription.AssociatedFiles;
        }

        public Stream GetFileStream(string filename)
        {
            var entry = _archive.GetEntry(filename);
            if (entry == null)
            {
                throw new FileNotFoundException("The update package does not contain the file.", filename);
            }

            var content = new MemoryStream();
            using (var entryStream = entry.Open())
            {
                entryStream.CopyTo(content);
            }
            content.Position = 0;
            return content;
        }

        public Stream GetFileStream(AssociatedFile file)
        {
            return GetFileStream(file.Name);
        }

        public IList<string> GetArticleOrderNumbers()
        {
            return _controlFileInfo.Articles.Select(article => article.OrderNo).Distinct().ToList();
        }

        public bool AllowsUpgrade(string orderNumber, string softwareRevision, string hardwareReleaseIndex)
        {
            return Allows(article => article.Upgrade, orderNumber, softwareRevision, hardwareReleaseIndex);
        }

        public bool AllowsDowngrade(string orderNumber, string softwareRevision, string hardwareReleaseIndex)
        {
            return Allows(article => article.Downgrade, orderNumber, softwareRevision, hardwareReleaseIndex);
        }

        public void Dispose()
        {
            _archive?.Dispose();
            _archive = null;
        }

        /// <summary>
        /// True if an article of the order number covers the hardware release index and one of its groups in the
        /// given section holds the release index of the software revision ("03.05.10(15)" has release index 15).
        /// </summary>
        private bool Allows(Func<Article, IList<string>> section, string orderNumber, string softwareRevision, string hardwareReleaseIndex)
        {
            var releaseIndexText = Regex.Match(softwareRevision ?? "", @"\((\d+)\)\s*$");
            uint releaseIndex, hardwareIndex;
            if (!uint.TryParse(releaseIndexText.Success ? releaseIndexText.Groups[1].Value : softwareRevision, out releaseIndex)
                || !uint.TryParse(hardwareReleaseIndex, out hardwareIndex))
            {
                return false;
            }

            return _controlFileInfo.Articles
                .Where(article => article.OrderNo == (orderNumber ?? "").Trim() && article.HardwareReleaseIndex.Contains(hardwareIndex))
                .SelectMany(section)
                .SelectMany(groupName => _controlFileInfo.Groups.Where(group => group.Name == groupName))
                .Any(group => group.VersionRanges.Any(range => range.Contains(releaseIndex)));
        }
    }
}
