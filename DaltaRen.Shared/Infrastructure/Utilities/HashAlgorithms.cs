using System;
using System.Security.Cryptography;
using System.Text;

namespace DaltaRen.Shared.Infrastructure.Utilities
{
    public static class HashAlgorithms
    {
        /// <summary>
        /// MD5 of the UTF-8 bytes of the text, as upper-case hex digits.
        /// </summary>
        public static string GetMd5Hash(string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
    }
}
