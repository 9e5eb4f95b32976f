using System;
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using System.Text;
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Shared.Infrastructure.LicenseCrypto
{
    [Export(typeof(ILicenseCryptoHelper))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LicenseCryptoHelper : ILicenseCryptoHelper
    {
        /// <summary>
        /// SHA-256 of the UTF-8 bytes of the raw key (<see cref="LicenseFormatter.ReplaceAndDeleteSpecialCharacters"/>),
        /// as upper-case hex digits.
        /// </summary>
        public string GetLicenseKeyHash(string licenseKey)
        {
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(LicenseFormatter.ReplaceAndDeleteSpecialCharacters(licenseKey) ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
    }
}
