/*
 * Static helpers that fix the text encoding to UTF-8 and the text form of binary data to Base64,
 * so secrets and content turn into the same bytes everywhere. Base64StringToBytes throws
 * FormatException on malformed input.
 */
using System;
using System.Text;

namespace DaltaRen.Client.Cryptography
{
    internal class DrmEncodingProvider
    {
        private static readonly Encoding _ENCODING = Encoding.UTF8;
        public static Byte[] Base64StringToBytes(String base64String)
        {
            return Convert.FromBase64String(base64String);
        }

        public static String BytesToBase64String(Byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        public static String BytesToString(Byte[] bytes)
        {
            return _ENCODING.GetString(bytes);
        }

        public static Byte[] StringToBytes(String s)
        {
            return _ENCODING.GetBytes(s);
        }
    }
}
