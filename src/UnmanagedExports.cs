/*
 * Exposes thumbprint-based certificate lookup and RsaEncryptor through native-style signatures:
 * wide strings, byte arrays with explicit lengths, and an int result. Each call loads the
 * certificate, runs one key-exchange operation and returns the produced byte count, with 0 for any
 * failure, exceptions included. The output buffer is filled only when its length equals that count
 * exactly; otherwise the count is still returned but nothing is copied.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace PelsaLio.CryptExtension
{
    public class UnmanagedExports
    {
        public static int RsaDecryptKeyExchange([MarshalAs(UnmanagedType.LPWStr)] string certificateThumbprint, [MarshalAs(UnmanagedType.LPWStr)] string storeName, int storeLocation,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] encrypted, int encryptedLen,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] decrypted, int decryptedLen, bool useOAEP)
        {
            // SizeParamIndex takes each array's length from the zero-based parameter it names; a
            // null array or a length differing from the stated count returns 0.
            if (encrypted == null || encrypted.Length != encryptedLen)
                return 0;

            if (decrypted == null || decrypted.Length != decryptedLen)
                return 0;

			try
			{
                // A thumbprint with no match yields null, which RsaEncryptor rejects with
                // ArgumentNullException, caught below as 0.
                X509Certificate2 cert = CertificateLoader.Load(certificateThumbprint, storeName, storeLocation);

                RsaEncryptor enc = new RsaEncryptor(cert);
                byte[] data = enc.DecryptKeyExchange(encrypted, useOAEP);

                if (data == null)
                    return 0;

                // If the unwrapped key is 32 bytes but decryptedLen is 64, nothing is copied, yet
                // 32 is returned.
                if (data.Length == decrypted.Length)
				    Array.Copy(data, decrypted, data.Length);

				return data.Length;
			}
			catch (Exception)
			{
				// Missing certificate, wrong padding and unknown store all collapse into the same
				// 0.
				return 0;
			}
        }

        public static int RsaEncryptKeyExchange([MarshalAs(UnmanagedType.LPWStr)] string certificateThumbprint, [MarshalAs(UnmanagedType.LPWStr)] string storeName, int storeLocation,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] key, int keyLen,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] encrypted, int encryptedLen, bool useOAEP)
        {
            if (key == null || key.Length != keyLen)
                return 0;

            if (encrypted == null || encrypted.Length != encryptedLen)
                return 0;

			try
			{
                X509Certificate2 cert = CertificateLoader.Load(certificateThumbprint, storeName, storeLocation);

                RsaEncryptor enc = new RsaEncryptor(cert);
                byte[] data = enc.EncryptKeyExchange(key, useOAEP);

                if (data == null)
                    return 0;

                // Ciphertext is modulus-sized, so encryptedLen must be exactly 256 for a 2048-bit
                // key to receive the bytes.
                if (data.Length == encrypted.Length)
				    Array.Copy(data, encrypted, data.Length);

				return data.Length;
			}
			catch (Exception)
			{
				return 0;
			}
        }
    }
}
