// Stands in for a native caller of UnmanagedExports' two entry points, which no native program can
// link to here: it calls them as such a caller would, on the current user's "My" store.
using System;

namespace PelsaLio.CryptExtension
{
    public static class Program
    {
        private delegate int EntryPoint(string certificateThumbprint, string storeName, int storeLocation,
            byte[] input, int inputLen, byte[] output, int outputLen, bool useOAEP);

        private const int CurrentUser = 0x00010000;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: <thumbprint> <keyHex> [oaep]");
                return 2;
            }

            bool useOAEP = args.Length > 2 && args[2] == "oaep";
            byte[] wrapped = Call(UnmanagedExports.RsaEncryptKeyExchange, args[0], Convert.FromHexString(args[1]), useOAEP);
            if (wrapped == null)
            {
                Console.WriteLine("RsaEncryptKeyExchange returned 0: no such certificate, or the key does not fit the padding");
                return 1;
            }
            Console.WriteLine("wrapped key, " + wrapped.Length + " bytes: " + Convert.ToHexString(wrapped));

            byte[] key = Call(UnmanagedExports.RsaDecryptKeyExchange, args[0], wrapped, useOAEP);
            if (key == null)
            {
                Console.WriteLine("RsaDecryptKeyExchange returned 0: the certificate's private key could not unwrap it");
                return 1;
            }
            Console.WriteLine("unwrapped key: " + Convert.ToHexString(key));
            return 0;
        }

        // Passes a buffer of a guessed size, then one of exactly the returned length where that differs.
        private static byte[] Call(EntryPoint entryPoint, string thumbprint, byte[] input, bool useOAEP)
        {
            byte[] output = new byte[128];
            int length = entryPoint(thumbprint, "My", CurrentUser, input, input.Length, output, output.Length, useOAEP);
            if (length != 0 && length != output.Length)
            {
                output = new byte[length];
                length = entryPoint(thumbprint, "My", CurrentUser, input, input.Length, output, output.Length, useOAEP);
            }
            return length == 0 ? null : output;
        }
    }
}
