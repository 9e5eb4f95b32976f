// Stand-in for the vendor's native licence-decryption core (OBLERIO.DRM.CORE.LICENSEDECRYPT.dll) and the
// 32-bit legacy proxy process that hosts it for 64-bit clients. DaltaRen.Shared's LegacyProxyCommunication
// starts it (argument: the DRM runtime folder) and sends one validation request per line on standard input.
// It answers every request "licence invalid" (the line "Invalid"): it never answers valid and does not look
// at the key. It ends when its standard input closes.
using System;

namespace DaltaRen.LegacyProxy
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            while (Console.ReadLine() != null)
            {
                Console.WriteLine("Invalid");
            }
        }
    }
}
