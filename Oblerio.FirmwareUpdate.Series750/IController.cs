/*
 * Device connection used by the update classes: callers scope a session, run shell lines whose
 * returned text they parse, and upload streams.
 */
using System;
using System.IO;
using System.Threading;

namespace Oblerio.FirmwareUpdate.Series750
{
    public interface IController
    {
        IDisposable UseConnection();

        string ExecuteSecureShellCommand(string command, TimeSpan timeout);

        bool UploadFile(Stream source, string targetpath, CancellationToken cancellationToken);
    }
}
