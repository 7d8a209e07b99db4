/*
 * Wraps and unwraps key-exchange data with the RSA key of one certificate, using OAEP or PKCS#1
 * v1.5 padding as each call chooses. Encryption uses the public key and decryption the private
 * key, so decrypting needs a certificate that carries an RSA private key. Each method checks its
 * input, the certificate and the key, and throws ArgumentNullException when one is missing.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PelsaLio.CryptExtension
{
    public class RsaEncryptor
    {
        /// <summary>
        /// May be null; the constructor accepts it and each method checks it instead.
        /// </summary>
        private X509Certificate2 certificate;

        public RsaEncryptor(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        /// <summary>
        /// Decrypts the key exchange data using the certificate's private key
        /// </summary>
        public byte[] DecryptKeyExchange(byte[] encrypted, bool useOAEP)
        {
            if (encrypted == null)
            {
                throw new ArgumentNullException("encrypted");
            }

            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            // The `as` cast yields null when there is no private key or the key is not RSA, and
            // that is reported as a null "rsa" argument.
            RSA rsa = certificate.PrivateKey as RSA;
            if (rsa == null)
            {
                throw new ArgumentNullException("rsa");
            }

            // The padding must match the one used to encrypt; a mismatch makes decryption fail
            // with a CryptographicException.
            if (useOAEP)
            {
                RSAOAEPKeyExchangeDeformatter d = new RSAOAEPKeyExchangeDeformatter(rsa);
                return d.DecryptKeyExchange(encrypted);

            }
            
            RSAPKCS1KeyExchangeDeformatter deformatter = new RSAPKCS1KeyExchangeDeformatter(rsa);
            return deformatter.DecryptKeyExchange(encrypted);
        }

        /// <summary>
        /// Encrypts the data using specified certificate
        /// </summary>
        public byte[] EncryptKeyExchange(byte[] key, bool useOAEP)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            // A certificate with a non-RSA public key, such as ECDSA, gives null here.
            RSA rsa = certificate.PublicKey.Key as RSA;
            if (rsa == null)
            {
                throw new ArgumentNullException("rsa");
            }

            if (useOAEP)
            {
                RSAOAEPKeyExchangeFormatter f = new RSAOAEPKeyExchangeFormatter(rsa);
                return f.CreateKeyExchange(key);

            }

            // PKCS#1 v1.5 accepts at most the modulus size minus 11 bytes, e.g. 245 for a 2048-bit
            // key, while OAEP with SHA-1 accepts modulus minus 42, e.g. 214. The output is always
            // modulus-sized, 256 bytes here.
            RSAPKCS1KeyExchangeFormatter formatter = new RSAPKCS1KeyExchangeFormatter(rsa);
            return formatter.CreateKeyExchange(key);
        }
    }
}
