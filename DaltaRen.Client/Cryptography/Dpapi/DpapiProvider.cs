/*
 * Forwards protect and unprotect calls to the Windows Data Protection API. Argument,
 * cryptographic, platform and out-of-memory failures are rethrown as DpapiRuntimeException with
 * the original as the inner exception; any other exception passes through unchanged. The scope
 * decides whether data is bound to the current user or to the machine.
 */
using System;
using System.ComponentModel.Composition;
using System.Security.Cryptography;

namespace DaltaRen.Client.Cryptography.Dpapi
{
    [Export(typeof(IDpapiProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class DpapiProvider : IDpapiProvider
    {
        public byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            try
            {
                return ProtectedData.Protect(userData, optionalEntropy, scope);
            }
            catch (Exception ex) when (IsSystemException(ex))
            {
                throw new DpapiRuntimeException(ex.Message, ex);
            }
        }

        public byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            try
            {
                return ProtectedData.Unprotect(encryptedData, optionalEntropy, scope);
            }
            catch (Exception ex) when (IsSystemException(ex))
            {
                throw new DpapiRuntimeException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Lists the four exception types that get wrapped.
        /// </summary>
        private static bool IsSystemException(Exception ex)
        {
            if (ex is ArgumentNullException or CryptographicException or NotSupportedException or OutOfMemoryException)
                return true;
            return false;
        }
    }
}
