/*
 * Immutable pair returned by a license operation check: the license the check concerned and
 * whether the operation is allowed, both fixed at construction.
 */
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.LicenseManagement
{
    internal class LicenseOperationCheckResult<T> : ILicenseOperationCheckResult<T>
    {
        private readonly T _license;
        private readonly bool _isAllowed;

        public LicenseOperationCheckResult(T license, bool isAllowed)
        {
            _license = license;
            _isAllowed = isAllowed;
        }

        public T License => _license;

        public bool IsAllowed => _isAllowed;
    }
}
