/*
 * Finds a certificate in a named certificate store, either by thumbprint or by serial number plus
 * issuer, and returns the first match or null. The int overloads turn a numeric store location
 * into StoreLocation and pass it to the enum overloads, which open the store read-only and scan
 * its certificates in order.
 */
using System.Security.Cryptography.X509Certificates;

namespace PelsaLio.CryptExtension
{
    public class CertificateLoader
    {
        private static StoreLocation StoreLocationByInt(int storeLocation)
        {
            // Only exactly 0x00010000 selects CurrentUser; any other value, including 0, falls
            // through to LocalMachine.
            if (0x00010000 == storeLocation)
            {
                return StoreLocation.CurrentUser;
            }

            return StoreLocation.LocalMachine;
        }

        public static X509Certificate2 Load(string certificateThumbprint, string storeName, int storeLocation)
        {
            return Load(certificateThumbprint, storeName, StoreLocationByInt(storeLocation));
        }

        public static X509Certificate2 Load(string certificateThumbprint, string storeName, StoreLocation storeLocation)
        {
            using X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

        	X509Certificate2 certFinded = null;
			foreach (X509Certificate2 cert in store.Certificates)
			{
				// This is exact, case-sensitive string equality, and Thumbprint is uppercase hex
				// with no spaces, so a lowercase or spaced thumbprint never matches.
				if (cert.Thumbprint == certificateThumbprint)
				{
					certFinded = cert;
					break;
				}
			}
        	// Still null if no certificate matched.
        	return certFinded;
        }

        public static X509Certificate2 Load(string serialNumber, string issuer, string storeName, int storeLocation)
        {
            return Load(serialNumber, issuer, storeName, StoreLocationByInt(storeLocation));
        }

        public static X509Certificate2 Load(string serialNumber, string issuer, string storeName, StoreLocation storeLocation)
        {
            using X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

        	X509Certificate2 certFinded = null;
			foreach (X509Certificate2 cert in store.Certificates)
			{
				// The serial number and the issuer's distinguished name must both match exactly,
				// character for character.
				if ((cert.SerialNumber == serialNumber) && (cert.Issuer == issuer))
				{
					certFinded = cert;
					break;
				}
			}
        	return certFinded;
        }
    }
}
