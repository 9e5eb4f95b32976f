/*
 * A staged update run with prepare, download and update steps. Each step takes two cancellation
 * tokens, returns success as a bool and reports progress or errors through the Progress event.
 */
using System;
using log4net;
using System.Threading;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage;

namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public interface IFirmwareUpdateSequence
    {
        event EventHandler<ProgressEventArgs> Progress;

        bool PrepareUpdate(bool keepApplication, CancellationToken cancellationToken, CancellationToken waitCancellationToken);

        bool DownloadFirmware(IUpdatePackage file, CancellationToken cancellationToken, CancellationToken waitCancellationToken);

        bool Update(CancellationToken cancellationToken, CancellationToken waitCancellationToken);
    }
}
