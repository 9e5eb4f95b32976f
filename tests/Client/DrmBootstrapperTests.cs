using System.IO;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.LicenseManagement.Repository;
using Xunit;

namespace Security.Tests.Client
{
    [Collection(DrmCollection.Name)]
    public class DrmBootstrapperTests
    {
        [Fact]
        public void A_start_creates_the_repository_and_the_next_start_loads_it()
        {
            string folder;
            using (var drm = new Drm())
            {
                folder = drm.Folder;
                Assert.Contains(DrmFileLoadingError.LicenseFileNotExist, drm.Errors.DrmFileLoadingErrors);
                Assert.NotNull(drm.Client.LicenseManagementServices.LicenseRepository);
                Assert.NotNull(drm.Client.RuntimeLicensingServices);
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { drm.License("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF-GGGGG-HHHHH", Drm.Engineering) });
            }

            using (var drm = Drm.At(folder))
            {
                Assert.Single(drm.Get<ILicenseRepositoryAccessor>().LoadFromRepository().Licenses);
            }
        }

        [Fact]
        public void A_damaged_repository_file_is_reported_as_a_loading_error()
        {
            var folder = Drm.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllText(Path.Combine(folder, "data", "Licenses.xml"), "damaged");

            using (var drm = Drm.At(folder))
            {
                Assert.Contains(DrmFileLoadingError.CannotDecryptLicenseFile, drm.Errors.DrmFileLoadingErrors);
            }
        }
    }
}
