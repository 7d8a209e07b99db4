/*
 * These tests check certificate lookup, the RSA key-wrapping class and the two integer-returning
 * exports against one self-signed 2048-bit certificate. xUnit builds a single CertificateFixture
 * for the test class, which places the certificate in a private CurrentUser store and removes it
 * on disposal. Each test reloads the certificate from that store by thumbprint, or by serial
 * number and issuer. Each test then checks results against the fixture's in-memory copy, using the
 * framework's own RSA encrypt and decrypt calls.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace PelsaLio.CryptExtension.Tests
{
    /// <summary>
    /// A self-signed RSA certificate with its private key, added to a CurrentUser store of the
    /// tests' own name and removed again afterwards.
    /// </summary>
    public class CertificateFixture : IDisposable
    {
        public const string StoreName = "PelsaLioCryptExtensionTests";
        public readonly X509Certificate2 Certificate;

        public CertificateFixture()
        {
            // The key only needs to live while the request is signed; CreateSelfSigned returns a
            // certificate carrying its private key, which the unwrap tests depend on.
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=PelsaLio Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Validity runs from a day before to a day after creation, so the certificate is
                // current whenever the tests run.
                Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            }
            using (X509Store store = new X509Store(StoreName, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // The certificate is added rather than opened from an existing store, so every
                // lookup below depends on this write succeeding.
                store.Add(Certificate);
            }
        }

        public void Dispose()
        {
            using (X509Store store = new X509Store(StoreName, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Certificate);
            }
        }
    }

    public class CryptExtensionTests : IClassFixture<CertificateFixture>
    {
        /// <summary>
        /// The same store-location value that the exports take as an int; the loader's int
        /// overloads accept it too.
        /// </summary>
        private const int CurrentUser = 0x00010000;
        private const string Store = CertificateFixture.StoreName;
        /// <summary>
        /// Sixteen bytes fit both PKCS#1 and OAEP padding under a 2048-bit key, so one key serves
        /// every padding case.
        /// </summary>
        private static readonly byte[] Key = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
        private readonly X509Certificate2 certificate;

        public CryptExtensionTests(CertificateFixture fixture)
        {
            certificate = fixture.Certificate;
        }

        private RsaEncryptor LoadEncryptor()
        {
            return new RsaEncryptor(CertificateLoader.Load(certificate.Thumbprint, Store, CurrentUser));
        }

        [Fact]
        public void LoadFindsCertificateByThumbprint()
        {
            X509Certificate2 found = CertificateLoader.Load(certificate.Thumbprint, Store, CurrentUser);
            Assert.Equal(certificate.Thumbprint, found.Thumbprint);
        }

        [Fact]
        public void LoadFindsCertificateBySerialNumberAndIssuer()
        {
            X509Certificate2 found = CertificateLoader.Load(certificate.SerialNumber, certificate.Issuer, Store, CurrentUser);
            Assert.Equal(certificate.Thumbprint, found.Thumbprint);
        }

        [Fact]
        public void LoadFindsNothingForLowercaseThumbprintOrWrongIssuer()
        {
            // Expects null, so thumbprint matching is case-sensitive against the uppercase form
            // X509Certificate2 reports.
            Assert.Null(CertificateLoader.Load(certificate.Thumbprint.ToLowerInvariant(), Store, CurrentUser));
            Assert.Null(CertificateLoader.Load(certificate.SerialNumber, "CN=Someone Else", Store, StoreLocation.CurrentUser));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EncryptKeyExchangeWrapsWithPublicKey(bool useOAEP)
        {
            byte[] wrapped = LoadEncryptor().EncryptKeyExchange(Key, useOAEP);
            RSAEncryptionPadding padding = useOAEP ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1;
            // Decrypting with OaepSHA1 shows that the OAEP flag selects SHA-1 OAEP in the
            // encryptor.
            Assert.Equal(Key, certificate.GetRSAPrivateKey().Decrypt(wrapped, padding));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DecryptKeyExchangeUnwrapsWithPrivateKey(bool useOAEP)
        {
            RSAEncryptionPadding padding = useOAEP ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1;
            byte[] wrapped = certificate.GetRSAPublicKey().Encrypt(Key, padding);
            Assert.Equal(Key, LoadEncryptor().DecryptKeyExchange(wrapped, useOAEP));
        }

        [Fact]
        public void NullArgumentsThrow()
        {
            // A null certificate is accepted at construction and only fails when a key operation
            // is attempted.
            RsaEncryptor noCertificate = new RsaEncryptor(null);
            Assert.Throws<ArgumentNullException>(() => LoadEncryptor().EncryptKeyExchange(null, false));
            Assert.Throws<ArgumentNullException>(() => LoadEncryptor().DecryptKeyExchange(null, false));
            Assert.Throws<ArgumentNullException>(() => noCertificate.EncryptKeyExchange(Key, false));
            Assert.Throws<ArgumentNullException>(() => noCertificate.DecryptKeyExchange(new byte[256], false));
        }

        [Fact]
        public void UnwrapFailsWithoutPrivateKeyOrWithOtherPadding()
        {
            byte[] wrapped = LoadEncryptor().EncryptKeyExchange(Key, false);
            // Rebuilding from the raw DER bytes keeps only the public key, and the test expects
            // DecryptKeyExchange to throw ArgumentNullException then.
            RsaEncryptor publicOnly = new RsaEncryptor(X509CertificateLoader.LoadCertificate(certificate.RawData));
            Assert.Throws<ArgumentNullException>(() => publicOnly.DecryptKeyExchange(wrapped, false));
            // Unwrapping a PKCS#1 block with the OAEP flag must throw rather than return bytes.
            Assert.ThrowsAny<CryptographicException>(() => LoadEncryptor().DecryptKeyExchange(wrapped, true));
        }

        [Fact]
        public void RsaEncryptKeyExchangeWrapsIntoExactBuffer()
        {
            byte[] wrapped = new byte[256];
            // A 2048-bit modulus gives 256-byte ciphertext whatever the input length, so a
            // 256-byte buffer is exact.
            Assert.Equal(256, UnmanagedExports.RsaEncryptKeyExchange(certificate.Thumbprint, Store, CurrentUser, Key, Key.Length, wrapped, wrapped.Length, true));
            Assert.Equal(Key, certificate.GetRSAPrivateKey().Decrypt(wrapped, RSAEncryptionPadding.OaepSHA1));
        }

        [Fact]
        public void RsaDecryptKeyExchangeUnwrapsIntoExactBuffer()
        {
            byte[] wrapped = certificate.GetRSAPublicKey().Encrypt(Key, RSAEncryptionPadding.Pkcs1);
            byte[] key = new byte[Key.Length];
            Assert.Equal(Key.Length, UnmanagedExports.RsaDecryptKeyExchange(certificate.Thumbprint, Store, CurrentUser, wrapped, wrapped.Length, key, key.Length, false));
            Assert.Equal(Key, key);
        }

        [Fact]
        public void ExportsReturnZeroOnFailure()
        {
            byte[] wrapped = certificate.GetRSAPublicKey().Encrypt(Key, RSAEncryptionPadding.Pkcs1);
            // An input length of 17 against the 16-byte array is expected to give 0.
            Assert.Equal(0, UnmanagedExports.RsaEncryptKeyExchange(certificate.Thumbprint, Store, CurrentUser, Key, Key.Length + 1, wrapped, wrapped.Length, false));
            // A declared output length of 15 against a 16-byte array is expected to give 0.
            Assert.Equal(0, UnmanagedExports.RsaDecryptKeyExchange(certificate.Thumbprint, Store, CurrentUser, wrapped, wrapped.Length, new byte[16], 15, false));
            // Forty zeros is thumbprint-shaped but matches no certificate in the store.
            Assert.Equal(0, UnmanagedExports.RsaEncryptKeyExchange(new string('0', 40), Store, CurrentUser, Key, Key.Length, wrapped, wrapped.Length, false));
            // Location 0 is expected to find nothing and give 0.
            Assert.Equal(0, UnmanagedExports.RsaEncryptKeyExchange(certificate.Thumbprint, Store, 0, Key, Key.Length, wrapped, wrapped.Length, false));
        }

        [Fact]
        public void WrongSizedOutputGetsTrueLengthAndStaysUntouched()
        {
            byte[] small = new byte[16];
            // A 16-byte buffer is too small for the 256-byte result, so the export returns that
            // length and leaves the buffer unwritten.
            Assert.Equal(256, UnmanagedExports.RsaEncryptKeyExchange(certificate.Thumbprint, Store, CurrentUser, Key, Key.Length, small, small.Length, false));
            Assert.Equal(new byte[16], small);
        }
    }
}
