/*
 * Drives a controller through a firmware update in three steps. PrepareUpdate brings the device
 * into the Prepared state: it clears a finished run, cancels or waits out a running one, activates
 * update mode and polls. DownloadFirmware uploads every file of a package and records the last
 * target path in _targetName. Update starts the update on that path, so DownloadFirmware must run
 * first on the same instance; it then polls status, confirms once and clears on finish. State and
 * percentage reports go out through the Progress event. Uploaded file bytes are cached in a static
 * field shared by all instances and guarded by CacheLock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Oblerio.FirmwareUpdate.Series750.Interfaces;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile;

namespace Oblerio.FirmwareUpdate.Series750
{
    public class FirmwareUpdateSequence : IFirmwareUpdateSequence
    {
        /// <summary>
        /// Guards the static _cachedFile, which every instance shares.
        /// </summary>
        private static readonly Object CacheLock = new Object();
        /// <summary>
        /// Target path of the last file uploaded without error; it is reset to empty at the start
        /// of DownloadFirmware and passed to Start in Update.
        /// </summary>
        private string _targetName;
        /// <summary>
        /// Last percentage reported by ReportProgress; it starts at 0, and only positive values
        /// that differ from it are reported.
        /// </summary>
        private int _lastProgress;
        /// <summary>
        /// State attached to progress reports that do not name their own state.
        /// </summary>
        private SequenceState _lastState;
        /// <summary>
        /// Single-entry cache of the most recently uploaded file's bytes.
        /// </summary>
        private static CachedFile _cachedFile;

        public event EventHandler<ProgressEventArgs> Progress;

        private IController Controller { get; set; }
        private FirmwareUpdateTiming Timing { get; set; }

        public FirmwareUpdateSequence(IController controller, FirmwareUpdateTiming timing = null)
        {
            Controller = controller;
            // A null timing falls back to the shared FirmwareUpdateTiming.Default instance.
            Timing = timing ?? FirmwareUpdateTiming.Default;
        }

        /// <summary>
        /// Returns true once the device reports Prepared, and false on any error, on an abort
        /// through waitCancellationToken or when ActivationTimeout runs out. A cancelled
        /// cancellationToken throws at the start; later it leads to a device-side cancel and false.
        /// </summary>
        public bool PrepareUpdate(bool keepApplication, CancellationToken cancellationToken, CancellationToken waitCancellationToken)
        {
            LogProgress(0, SequenceState.Preparing);
            // The connection stays open across the status commands and is disposed in finally
            // unless it has been set to null.
            var connection = Controller.UseConnection();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fwu = new FwUpdate(Controller, cancellationToken, Timing.StatusTimeout, Timing.MinimumPollInterval);
                var status = fwu.QueryStatus();
                if (status.Error != ConfigToolError.NoError)
                {
                    LogError(SequenceError.QueryStatusFailed, status.Error);
                    return false;
                }
                // A Finished update must be cleared before a new one can start, and the status is
                // queried again to see the state after clearing.
                if (status.Status == FirmwareUpdateDeviceState.Finished)
                {
                    var error = fwu.Clear();
                    if (error != ConfigToolError.NoError)
                    {
                        LogError(SequenceError.CannotClearUpdateStatus, error);
                        return false;
                    }
                    status = fwu.QueryStatus();
                    if (status.Error != ConfigToolError.NoError)
                    {
                        LogError(SequenceError.QueryStatusFailed, status.Error);
                        return false;
                    }
                }
                // In these states an update is running or reverting. The connection is released
                // while CancelUpdateAndWait opens its own per poll. For Reverting it only waits
                // instead of sending Cancel.
                switch (status.Status)
                {
                    case FirmwareUpdateDeviceState.Confirmable:
                    case FirmwareUpdateDeviceState.Unconfirmed:
                    case FirmwareUpdateDeviceState.UpdateStarted:
                    case FirmwareUpdateDeviceState.Confirmed:
                    case FirmwareUpdateDeviceState.Reverting:
                        connection.Dispose();
                        status = CancelUpdateAndWait(fwu, status.Status == FirmwareUpdateDeviceState.Reverting, waitCancellationToken);
                        connection = Controller.UseConnection();
                        break;
                }
                // Already prepared, so activation is skipped; the device upload timeout is set
                // only when one is configured.
                if (status.Status == FirmwareUpdateDeviceState.Prepared)
                {
                    ReportProgress(status);
                    if (Timing.DeviceUploadTimeout != null)
                    {
                        var error = fwu.SetTimeout(Timing.DeviceUploadTimeout.Value);
                        if (error != ConfigToolError.NoError)
                        {
                            LogError(SequenceError.CannotSetTimeout, error);
                            return false;
                        }
                    }

                    return true;
                }

                // Only Inactive, Error and Init may go on. Init skips Activate below and goes
                // straight to polling.
                if (status.Status != FirmwareUpdateDeviceState.Inactive && status.Status != FirmwareUpdateDeviceState.Error &&
                    status.Status != FirmwareUpdateDeviceState.Init)
                {
                    LogError(SequenceError.CannotStartUpdateBecauseOfControllerStatus, status.Status);
                    return false;
                }

                if (status.Status != FirmwareUpdateDeviceState.Init)
                {
                    var activationResult = fwu.Activate(keepApplication);
                    switch (activationResult)
                    {
                        case ConfigToolError.NoError:
                        // A repeated activation counts as success.
                        case ConfigToolError.RepeatedActivation:
                            break;
                        default:
                            LogError(SequenceError.CannotActivateUpdateMode, activationResult);
                            return false;
                    }
                }

                // Polls until the device is Prepared. The loop ends only by returning or by
                // running out of ActivationTimeout, which falls through to the error after
                // finally.
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                while (stopwatch.ElapsedMilliseconds < Timing.ActivationTimeout.TotalMilliseconds)
                {
                    // Remaining activation time, but never below 100 ms; with the default 240000
                    // ms and 239950 ms elapsed, 50 ms is raised to 100 ms.
                    var remainingWaitTime = TimeSpan.FromMilliseconds(Math.Max(Timing.ActivationTimeout.TotalMilliseconds - stopwatch.ElapsedMilliseconds, 100));
                    // Sleeps up to MinimumPollInterval and wakes early if either token is
                    // cancelled.
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle, waitCancellationToken.WaitHandle }, Timing.MinimumPollInterval);
                    if (waitCancellationToken.IsCancellationRequested)
                    {
                        LogSequence(SequenceState.Aborted);
                        return false;
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // The connection is released before the cancel sequence, and the FwUpdate
                        // is rebuilt with CancellationToken.None rather than the cancelled token.
                        // Setting connection to null keeps finally from disposing it a second
                        // time.
                        connection.Dispose();
                        fwu = new FwUpdate(Controller, CancellationToken.None, Timing.RebootTimeout, Timing.MinimumPollInterval);
                        CancelUpdateAndWait(fwu, false, waitCancellationToken);
                        connection = null;
                        return false;
                    }

                    // Catches a cancellation that arrived after the two checks above.
                    cancellationToken.ThrowIfCancellationRequested();
                    waitCancellationToken.ThrowIfCancellationRequested();

                    status = fwu.QueryStatus(remainingWaitTime);
                    // A Timeout error does not end the method here; the returned status is still
                    // checked below.
                    if (status.Error != ConfigToolError.NoError && status.Error != ConfigToolError.Timeout)
                    {
                        LogError(SequenceError.QueryStatusFailed, status.Error);
                        return false;
                    }

                    // Init means activation is still in progress: after one more poll interval the
                    // connection is reopened before the next query.
                    if (status.Status == FirmwareUpdateDeviceState.Init)
                    {
                        ReportProgress(status);
                        WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle, waitCancellationToken.WaitHandle }, Timing.MinimumPollInterval);
                        // force auto-reconnect
                        connection.Dispose();
                        connection = Controller.UseConnection();
                        continue;
                    }
                    // Same handling as the Prepared case before the loop.
                    if (status.Status == FirmwareUpdateDeviceState.Prepared)
                    {
                        ReportProgress(status);
                        if (Timing.DeviceUploadTimeout != null)
                        {
                            var error = fwu.SetTimeout(Timing.DeviceUploadTimeout.Value);
                            if (error != ConfigToolError.NoError)
                            {
                                LogError(SequenceError.CannotSetTimeout, error);
                                return false;
                            }
                        }

                        return true;
                    }

                    // Any other state during activation ends the preparation with an error.
                    LogError(SequenceError.UnexpectedStatusWhileActivatingUpdateMode, status.Status);
                    return false;
                }
            }
            finally
            {
                // Null only after the cancel path above has already disposed the connection.
                if (connection != null)
                {
                    connection.Dispose();
                }
            }

            // Reached only when the polling loop has used up ActivationTimeout.
            LogError(SequenceError.ActivationTimeout);
            return false;
        }

        /// <summary>
        /// Uploads each associated file over one connection, in package order. _targetName ends as
        /// the path of the last uploaded file, or empty if the package has none. Returns false when
        /// an upload fails without cancellation. When cancelled, it tries a device-side cancel and
        /// then throws OperationCanceledException.
        /// </summary>
        public bool DownloadFirmware(IUpdatePackage updatePackage, CancellationToken cancellationToken, CancellationToken waitCancellationToken)
        {
            LogSequence(SequenceState.DownloadingFirmware);
            _targetName = "";
            if (!cancellationToken.IsCancellationRequested)
            {
                using (Controller.UseConnection())
                {
                    foreach (var assocFile in updatePackage.GetAssociatedFiles())
                    {
                        using (var fileStream = updatePackage.GetFileStream(assocFile))
                        using (var upd = CacheStream(assocFile, fileStream))
                        {
                            if (!Controller.UploadFile(upd, assocFile.TargetPath, cancellationToken))
                            {
                                // A failure caused by cancellation leaves the loop to reach the
                                // cancel handling below instead of returning false.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }
                                return false;
                            }
                            _targetName = assocFile.TargetPath;
                        }
                    }
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                // Built with CancellationToken.None, because the caller's token is already
                // cancelled.
                var fwu = new FwUpdate(Controller, CancellationToken.None, Timing.RebootTimeout, Timing.MinimumPollInterval);
                // try cancelling already now. Usually the controller won't be working with the upload
                // at this moment so we may cancel the update and avoid a reboot.
                CancelUpdateAndWait(fwu, false, waitCancellationToken, false);

                // Always throws here, since the token was found cancelled.
                cancellationToken.ThrowIfCancellationRequested();
            }

            return true;
        }

        /// <summary>
        /// Starts the update on _targetName and then polls once per MinimumPollInterval, using a
        /// new connection each round. It returns true only when a Finished device clears to
        /// Inactive. confirmedOnce makes Finish go out once; cancelling is set after the device
        /// accepts Cancel; finishing is set on the first Reverting seen while not cancelling and
        /// swaps the deadline to ErrorTimeout.
        /// </summary>
        public bool Update(CancellationToken cancellationToken, CancellationToken waitCancellationToken)
        {
            LogSequence(SequenceState.Updating);
            var fwu = new FwUpdate(Controller, cancellationToken, Timing.RebootTimeout, Timing.MinimumPollInterval);
            using (var connection = Controller.UseConnection())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = fwu.Start(_targetName);
                if (result != ConfigToolError.NoError)
                {
                    LogError(SequenceError.CouldNotStartUpdate, result);
                    return false;
                }
            }

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // Local progress tracker, separate from the _lastProgress field; starting at -1 means
            // any first positive value is reported.
            var lastProgress = -1;
            var confirmedOnce = false;
            var cancelling = false;
            var finishing = false;
            // The deadline can change inside the loop once the device starts reverting.
            var timeout = Timing.UpdateTimeout.TotalMilliseconds;
            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                try
                {
                    using (Controller.UseConnection())
                    {

                        // Sleeps up to MinimumPollInterval, waking early on either token.
                        WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle, waitCancellationToken.WaitHandle }, Timing.MinimumPollInterval);
                        if (waitCancellationToken.IsCancellationRequested)
                        {
                            LogSequence(SequenceState.Aborted);
                            return false;
                        }
                        // Acts on the first cancel request only. While reverting it just returns
                        // false; otherwise Cancel is sent, and if the device rejects it,
                        // cancelling stays false and the next round tries again.
                        if (cancellationToken.IsCancellationRequested && !cancelling)
                        {
                            if (finishing)
                            {
                                return false;
                            }
                            fwu = new FwUpdate(Controller, CancellationToken.None, Timing.RebootTimeout, Timing.MinimumPollInterval);
                            var cancelResult = fwu.Cancel();
                            if (cancelResult == ConfigToolError.NoError)
                            {
                                LogSequence(SequenceState.Cancelling);
                                cancelling = true;
                            }
                        }
                        var status = fwu.QueryStatus();
                        if (status.Error != ConfigToolError.NoError && status.Error != ConfigToolError.Timeout)
                        {
                            LogError(SequenceError.QueryStatusFailed, status.Error);
                            return false;
                        }
                        // The device's Error state ends the update with its error type, code and
                        // text.
                        if (status.Status == FirmwareUpdateDeviceState.Error)
                        {
                            LogError(SequenceError.UpdateFailed, status.UpdateError, status.UpdateErrorCode, status.StatusText);
                            return false;
                        }
                        // While cancelling, Reverting just keeps polling. Reaching Inactive before
                        // finishing throws OperationCanceledException, because the cancellation
                        // token is set.
                        if (cancelling)
                        {
                            if (status.Status == FirmwareUpdateDeviceState.Reverting)
                            {
                                continue;
                            }
                            if (!finishing && status.Status == FirmwareUpdateDeviceState.Inactive)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                        }

                        // First Reverting: the deadline becomes ErrorTimeout, 20 minutes by
                        // default, counted from now. Later rounds stop after the Error check, so
                        // only Error, a cancel request, a query failure or the deadline ends the
                        // wait.
                        if (!finishing && status.Status == FirmwareUpdateDeviceState.Reverting)
                        {
                            finishing = true;
                            timeout = Timing.ErrorTimeout.TotalMilliseconds;
                            stopwatch.Restart();
                        }
                        else if (finishing)
                        {
                            continue;
                        }
                        // if we have been rebooting the controller we received the progress -1 while getting the status of the update.
                        // since there have already been progress points submitted for the rebooting, we want to ignore this.
                        if (status.Progress != lastProgress && status.Progress > 0)
                        {
                            lastProgress = status.Progress;
                            LogProgress(status.Progress);
                        }

                        // Update still running; keep polling.
                        if (status.Status == FirmwareUpdateDeviceState.UpdateStarted)
                        {
                            continue;
                        }
                        // The first Unconfirmed state is confirmed with Finish; later Unconfirmed
                        // reports fall through without a second Finish.
                        if (!confirmedOnce && status.Status == FirmwareUpdateDeviceState.Unconfirmed)
                        {
                            LogSequence(SequenceState.Confirming);
                            var result = fwu.Finish();
                            if (result != ConfigToolError.NoError)
                            {
                                LogError(SequenceError.CouldNotConfirm, result);
                                return false;
                            }
                            LogSequence(SequenceState.Confirmed);
                            confirmedOnce = true;
                            continue;
                        }
                        // Confirmed after our own confirmation: wait for Finished.
                        if (confirmedOnce && status.Status == FirmwareUpdateDeviceState.Confirmed)
                        {
                            continue;
                        }
                        // Finished is cleared, and the update counts as complete only if the
                        // device then reports Inactive.
                        if (status.Status == FirmwareUpdateDeviceState.Finished)
                        {
                            LogSequence(SequenceState.Clearing);
                            var result = fwu.Clear();
                            if (result != ConfigToolError.NoError)
                            {
                                LogError(SequenceError.CannotClearUpdateStatus, result);
                                return false;
                            }
                            status = fwu.QueryStatus();
                            if (status.Error != ConfigToolError.NoError)
                            {
                                LogError(SequenceError.QueryStatusFailed, status.Error);
                                return false;
                            }
                            if (status.Status != FirmwareUpdateDeviceState.Inactive)
                            {
                                LogError(SequenceError.UpdateCompleteButWrongStatus, status.Status, status.StatusText);
                                return false;
                            }
                            LogSequence(SequenceState.UpdateComplete);
                            return true;
                        }
                        // Inactive without a Finished state and without a cancel is unexpected.
                        if (status.Status == FirmwareUpdateDeviceState.Inactive)
                        {
                            LogError(SequenceError.UnexpectedStatus, status.Status);
                            return false;
                        }
                    }
                }
                catch (ControllerCommunicationException communicationError)
                {
                    // Errors that may come from the controller rebooting are swallowed, and the
                    // loop polls again; all others propagate.
                    if (!communicationError.MaybeReboot)
                    {
                        throw;
                    }
                }
            }
            // The deadline ran out: UpdateTimeout, or ErrorTimeout once finishing.
            LogError(SequenceError.UpdateTimeout);
            return false;

        }

        /// <summary>
        /// Reports only positive percentages that differ from the last one reported by this
        /// instance; the optional state also becomes _lastState.
        /// </summary>
        private void ReportProgress(FwUpdateStatus status, SequenceState? state = null)
        {
            if (status.Progress != _lastProgress && status.Progress > 0)
            {
                _lastProgress = status.Progress;
                LogProgress(status.Progress, state);
            }
        }

        /// <summary>
        /// Unless waitOnly is set, it first sends Cancel until the device answers NoError or
        /// InvalidCancel, and it then polls status. Error and Finished are cleared and re-polled
        /// without sleeping. It returns on Inactive, or on Prepared when acceptPreparedAsFinalState
        /// is true. Each round uses its own connection and sleeps MinimumPollInterval. It gives up
        /// after UpdateTimeout and throws OperationCanceledException when waitCancellationToken is
        /// cancelled.
        /// </summary>
        private FwUpdateStatus CancelUpdateAndWait(FwUpdate fwu, bool waitOnly, CancellationToken waitCancellationToken, bool acceptPreparedAsFinalState = true)
        {
            var cancelled = false;
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var timeout = Timing.UpdateTimeout.TotalMilliseconds;

            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                try
                {
                    waitCancellationToken.ThrowIfCancellationRequested();
                    using (Controller.UseConnection())
                    {
                        if (!waitOnly && !cancelled)
                        {
                            var result = fwu.Cancel();
                            if (result == ConfigToolError.NoError || result == ConfigToolError.InvalidCancel)
                            {
                                cancelled = true;
                            }
                        }
                        else
                        {
                            var status = fwu.QueryStatus();
                            if (status != null && (status.Status == FirmwareUpdateDeviceState.Error || status.Status == FirmwareUpdateDeviceState.Finished))
                            {
                                // The Clear result is not checked; the next round queries the
                                // status again.
                                fwu.Clear();
                                continue;
                            }
                            if (status != null && (status.Status == FirmwareUpdateDeviceState.Inactive ||
                                                  (status.Status == FirmwareUpdateDeviceState.Prepared && acceptPreparedAsFinalState)))
                            {
                                return status;
                            }
                        }
                        Thread.Sleep(Timing.MinimumPollInterval);
                    }
                }
                catch (ControllerCommunicationException communicationError)
                {
                    if (!communicationError.MaybeReboot)
                    {
                        throw;
                    }
                }
            }

            // The timeout result carries only the Timeout error.
            return new FwUpdateStatus {Error = ConfigToolError.Timeout};
        }

        /// <summary>
        /// Each LogError overload wraps its details in a SequenceErrorInfo and raises it through
        /// Progress.
        /// </summary>
        private void LogError(SequenceError sequenceError, ConfigToolError error = ConfigToolError.NoError)
        {
            Log(new SequenceErrorInfo(sequenceError, error));
        }
        private void LogError(SequenceError sequenceError, FirmwareUpdateDeviceState status, string statusText = null)
        {
            Log(new SequenceErrorInfo(sequenceError)
            {
                DeviceState = status,
                AdditionalInfo = statusText
            });
        }

        private void LogError(SequenceError sequenceError, UpdateError error, int errorCode, string statusText)
        {
            Log(new SequenceErrorInfo(sequenceError, error, errorCode)
            {
                AdditionalInfo = statusText
            });
        }
        /// <summary>
        /// Recording the state lets later percentage-only reports carry it.
        /// </summary>
        private void LogSequence(SequenceState state)
        {
            Log(new SequenceStateInfo(state));
            _lastState = state;
        }
        /// <summary>
        /// A given state is reported and becomes _lastState; without one, the previous state is
        /// reused.
        /// </summary>
        private void LogProgress(int percentage, SequenceState? state = null)
        {
            Log(new SequenceStateInfo(state ?? _lastState, percentage));
            if (state != null)
            {
                _lastState = state.Value;
            }
        }
        private void Log(SequenceErrorInfo error)
        {
            // Reports are dropped when no handler is attached.
            if (Progress != null) { Progress(this, new ProgressEventArgs(error)); }
        }
        private void Log(SequenceStateInfo state)
        {
            if (Progress != null) { Progress(this, new ProgressEventArgs(state)); }
        }

        /// <summary>
        /// Reuses the cached bytes only when the cached file compares equal to this file and its
        /// size matches input.Length. Otherwise it reads the whole input into a new entry, so input
        /// must support Length. The read happens while the lock is held. Each call returns a new
        /// MemoryStream over the shared array, so disposing it leaves the cache intact.
        /// </summary>
        private Stream CacheStream(AssociatedFile file, Stream input)
        {
            lock (CacheLock)
            {
                if (_cachedFile == null || _cachedFile.File != file || _cachedFile.Size != input.Length)
                {
                    _cachedFile = new CachedFile(input, file);
                }
                return new MemoryStream(_cachedFile.Contents);
            }
        }

        /// <summary>
        /// Reads the input into a buffer sized from its Length in one pass. If the stream ends
        /// early, the loop stops and the rest of the buffer stays zero.
        /// </summary>
        private class CachedFile
        {
            public AssociatedFile File { get; private set; }
            public int Size { get; private set; }
            public CachedFile(Stream input, AssociatedFile file)
            {
                File = file;
                Size = (int)input.Length;
                Contents = new byte[Size];
                var offset = 0;
                while (offset < Size)
                {
                    var read = input.Read(Contents, offset, Size - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }
            }
            public byte[] Contents { get; private set; }
        }
    }
}
