/*
 * Immutable result holding one flag, set at construction, telling whether a synchronization
 * produced changes.
 */
namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    class DrmServiceSynchronizationResult
    {
        private readonly bool _hasChanges;

        public DrmServiceSynchronizationResult(bool hasChanges)
        {
            _hasChanges = hasChanges;
        }

        public bool HasChanges => _hasChanges;
    }
}
