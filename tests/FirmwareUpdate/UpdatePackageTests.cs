using System;
using System.IO;
using System.Linq;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage;
using Xunit;

namespace Security.Tests.FirmwareUpdate
{
    public class UpdatePackageTests
    {
        private static FirmwareUpdatePackage Load(Stream package)
        {
            var updatePackage = new FirmwareUpdatePackage();
            updatePackage.Load(package);
            return updatePackage;
        }

        [Fact]
        public void A_loaded_package_gives_its_control_file_and_associated_files()
        {
            using (var package = Load(Firmware.Package()))
            {
                var info = package.GetControlFileInfo();
                Assert.Equal(new Version(1, 2), info.StructureVersion);
                Assert.Equal(7u, info.Revision);
                Assert.Equal("Series750", info.System);
                Assert.Equal(new[] { "750-8202" }, package.GetArticleOrderNumbers());

                var file = Assert.Single(package.GetAssociatedFiles());
                Assert.Equal("/home/fwupdate/firmware.img", file.TargetPath);
                var content = package.GetFileStream(file);
                Assert.Equal(content.Length, new StreamReader(content).ReadToEnd().Length);
                Assert.Equal(Firmware.ControlFile, new StreamReader(package.GetControlFileStream()).ReadToEnd());
            }
        }

        [Theory]
        [InlineData("750-8202", "03.05.10(15)", "3", true, false)]
        [InlineData("750-8202", "03.00.00(10)", "2", true, false)]
        [InlineData("750-8202", "03.00.00(09)", "3", false, false)]
        [InlineData("750-8202", "03.06.00(16)", "3", false, false)]
        [InlineData("750-8202", "03.07.00(17)", "5", false, true)]
        [InlineData("750-8202", "03.05.10(15)", "6", false, false)]
        [InlineData("750-8100", "03.05.10(15)", "3", false, false)]
        public void Upgrade_and_downgrade_follow_the_article_groups(string orderNumber, string firmware, string hardwareIndex, bool upgrade, bool downgrade)
        {
            using (var package = Load(Firmware.Package()))
            {
                Assert.Equal(upgrade, package.AllowsUpgrade(orderNumber, firmware, hardwareIndex));
                Assert.Equal(downgrade, package.AllowsDowngrade(orderNumber, firmware, hardwareIndex));
            }
        }

        [Fact]
        public void A_file_the_package_does_not_hold_is_not_found()
        {
            using (var package = Load(Firmware.Package()))
            {
                Assert.Throws<FileNotFoundException>(() => package.GetFileStream("other.img"));
            }
        }
    }
}
