/*
 * Declares a collection of loading errors recorded per DrmFileType. Clear also takes a file type,
 * while the read-only Errors carries no type.
 */
using System.Collections.Generic;


namespace DaltaRen.Client.Bootstrapping
{
    internal interface IDrmFileLoadingErrorsTracker
    {
        IReadOnlyCollection<DrmFileLoadingError> Errors { get; }

        void Clear(DrmFileType fileType);

        void AddError(DrmFileType fileType, DrmFileLoadingError error);
    }
}
