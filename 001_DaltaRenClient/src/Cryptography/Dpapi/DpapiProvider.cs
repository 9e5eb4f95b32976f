using System;
using System.ComponentModel.Composition;
using System.Security.Cryptography;

namespace DaltaRen.Client.Cryptography.Dpapi
{
    [Export(typeof(IDpapiProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class DpapiProvider : IDpapiProvider
    {
        private static bool IsSystemException(Exception ex)
        {
            if (ex is ArgumentNullException or CryptographicException or NotSupportedException or OutOfMemoryException)
                return true;
            return false;
        }
    }
}
