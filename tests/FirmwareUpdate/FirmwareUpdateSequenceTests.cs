using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblerio.FirmwareUpdate.Series750;
using Oblerio.FirmwareUpdate.Series750.Interfaces;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage;
using Xunit;

namespace Security.Tests.FirmwareUpdate
{
    public class FirmwareUpdateSequenceTests
    {
        private readonly IController _controller = Firmware.NewController();
        private readonly List<ProgressEventArgs> _progress = new List<ProgressEventArgs>();
        private readonly FirmwareUpdateSequence _sequence;

        public FirmwareUpdateSequenceTests()
        {
            _sequence = new FirmwareUpdateSequence(_controller, new FirmwareUpdateTiming(minimumPollInterval: TimeSpan.FromMilliseconds(10)));
            _sequence.Progress += (sender, e) => { lock (_progress) { _progress.Add(e); } };
        }

        private bool PrepareAndDownload(bool damaged)
        {
            var package = new FirmwareUpdatePackage();
            package.Load(Firmware.Package(damaged));
            return _sequence.PrepareUpdate(false, CancellationToken.None, CancellationToken.None)
                && _sequence.DownloadFirmware(package, CancellationToken.None, CancellationToken.None);
        }

        private string InstalledFirmware() =>
            new FirmwareUpdateDiagnosticsService(() => _controller, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)).GetFirmwareRelatedDeviceInfos().FirmwareVersion;

        [Fact]
        public void An_update_installs_the_package_firmware()
        {
            Assert.True(PrepareAndDownload(false));
            Assert.True(_sequence.Update(CancellationToken.None, CancellationToken.None));

            Assert.Equal("03.06.00(16)", InstalledFirmware());
            Assert.Contains(_progress, e => e.StateInfo?.State == SequenceState.UpdateComplete);
            Assert.Contains(_progress, e => e.StateInfo?.Percentage == 100);
        }

        [Fact]
        public void A_damaged_image_fails_the_update_with_its_error()
        {
            Assert.True(PrepareAndDownload(false));
            Assert.True(PrepareAndDownload(true));
            Assert.False(_sequence.Update(CancellationToken.None, CancellationToken.None));

            var error = Assert.Single(_progress, e => e.InfoType == ProgressType.Error).ErrorInfo;
            Assert.Equal(SequenceError.UpdateFailed, error.SequenceError);
            Assert.Equal(UpdateError.SignatureMismatch, error.UpdateError);
            Assert.Equal("03.05.10(15)", InstalledFirmware());
        }

        [Fact]
        public void A_revert_late_in_the_update_is_given_the_whole_error_timeout()
        {
            var polls = 0;
            var controller = new ScriptedController(command => !command.Contains("fwupdate status") ? "\n0\n"
                : "{\"status\":\"" + (++polls < 20 ? "update started" : polls < 22 ? "revert" : "error") + "\",\"percent\":0,\"errcode\":0,\"info\":\"\"}\n0\n");
            var sequence = new FirmwareUpdateSequence(controller, new FirmwareUpdateTiming(TimeSpan.FromMilliseconds(10), errorTimeout: TimeSpan.FromMilliseconds(100)));
            sequence.Progress += (sender, e) => _progress.Add(e);

            Assert.False(sequence.Update(CancellationToken.None, CancellationToken.None));
            Assert.Equal(SequenceError.UpdateFailed, Assert.Single(_progress, e => e.InfoType == ProgressType.Error).ErrorInfo.SequenceError);
        }

        [Fact]
        public void A_cancelled_update_reverts_and_throws()
        {
            Assert.True(PrepareAndDownload(false));
            var cancel = new CancellationTokenSource();
            _sequence.Progress += (sender, e) => { if (e.StateInfo?.Percentage > 0) cancel.Cancel(); };

            Assert.ThrowsAny<OperationCanceledException>(() => _sequence.Update(cancel.Token, CancellationToken.None));
            Assert.Contains(_progress, e => e.StateInfo?.State == SequenceState.Cancelling);
            Assert.Equal("03.05.10(15)", InstalledFirmware());
        }
    }
}
