/*
 * Passes a smart card PIN to the key storage behind a certificate's private key as a CNG property.
 * SetPinForPrivateKey chooses a branch by the certificate's key algorithm OID. The RSA, EC and DSA
 * helpers then write the PIN straight to a CngKey, hand CSP-backed RSA keys to CapiNativeMethods,
 * or search for a CngKey through reflection. The PIN reaches CNG as UTF-16 bytes ending in a null
 * character.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MiroDor.Certificates
{
    /// <summary>
    /// Adds smart card PIN injection to a certificate's private key. The PIN is
    /// stored as a CNG key property ("SmartCardPin") that the smart card CSP/KSP uses at
    /// the next access.
    /// </summary>
    internal static class SmartCardPinExtensions
    {
        private const string SmartCardPinProperty = "SmartCardPin";
        private const string RsaKeyOid = "1.2.840.113549.1.1.1";
        private const string DsaKeyOid = "1.2.840.10040.4.1";
        private const string EcKeyOid = EcdsaPrivateKey.EcPublicKeyOid;

        /// <summary>
        /// Injects the PIN into the certificate's private key. Does nothing if pin is null or empty.
        /// </summary>
        internal static void SetPinForPrivateKey(this X509Certificate2 certificate, string pin)
        {
            // An empty PIN returns before the certificate is checked, so a null certificate
            // without a PIN raises nothing. GetPinBytes relies on this check when it indexes the
            // last character.
            if (string.IsNullOrEmpty(pin))
                return;
            if (certificate == null)
                throw new ArgumentNullException("certificate", "Digital certificate is not set.");

            string keyAlgorithm = certificate.GetKeyAlgorithm();
            // Any other algorithm falls through the switch, and the PIN is silently not set.
            switch (keyAlgorithm)
            {
                case RsaKeyOid:
                    SetPinForRsaKey(certificate, pin);
                    break;
                case EcKeyOid:
                    SetPinForEcKey(certificate, pin);
                    break;
                case DsaKeyOid:
                    SetPinForDsaKey(certificate, pin);
                    break;
            }
        }

        private static void SetPinForRsaKey(X509Certificate2 certificate, string pin)
        {
            RSA rsa = certificate.GetRSAPrivateKey();
            if (rsa == null)
                throw new CryptographicException("RSA private key not found on certificate.");

            // RSACng exposes its CngKey directly, and RSACryptoServiceProvider is a CAPI key that
            // needs its container info. Any other RSA type goes down the reflection path.
            if (rsa is RSACng rsaCng)
                SetPin(rsaCng.Key, pin);
            else if (rsa is RSACryptoServiceProvider provider)
                CapiNativeMethods.SetPin(certificate, provider.CspKeyContainerInfo, pin);
            else
                SetPinWithCngKeyProperty(rsa, pin);
        }

        private static void SetPinForEcKey(X509Certificate2 certificate, string pin)
        {
            // ECDsaCng is handled directly, and every other ECDsa type returned by
            // EcdsaPrivateKey.Get goes through reflection.
            ECDsa ecdsa = EcdsaPrivateKey.Get(certificate);
            if (ecdsa is ECDsaCng ecdsaCng)
                SetPin(ecdsaCng.Key, pin);
            else
                SetPinWithCngKeyProperty(ecdsa, pin);
        }

        private static void SetPinForDsaKey(X509Certificate2 certificate, string pin)
        {
            DSA dsa = certificate.GetDSAPrivateKey();
            if (dsa == null)
                throw new CryptographicException("DSA private key not found on certificate.");

            if (dsa is DSACng dsaCng)
                SetPin(dsaCng.Key, pin);
            else
                SetPinWithCngKeyProperty(dsa, pin);
        }

        private static void SetPin(CngKey key, string pin)
        {
            // CngPropertyOptions.None means the property is not persisted and applies only to this
            // key handle.
            key.SetProperty(new CngProperty(SmartCardPinProperty, GetPinBytes(pin), CngPropertyOptions.None));
        }

        private static byte[] GetPinBytes(string pin)
        {
            // A PIN already ending in '\0' is encoded as is. Otherwise two zero bytes are added as
            // a UTF-16 terminator, so "1234" gives 8 bytes plus 2, or 10 bytes with the last two
            // zero.
            if (pin[pin.Length - 1] == '\0')
                return Encoding.Unicode.GetBytes(pin);

            byte[] bytes = new byte[Encoding.Unicode.GetByteCount(pin) + 2];
            Encoding.Unicode.GetBytes(pin, 0, pin.Length, bytes, 0);
            return bytes;
        }

        // Fallback for key types that may expose a CngKey via a "Key" property.
        // Throws when no such CngKey is available.
        private static void SetPinWithCngKeyProperty(AsymmetricAlgorithm key, string pin)
        {
            string keyType = key.GetType().FullName;
            // Non-public members are included in the search, so an internal Key property on the
            // concrete runtime type is found as well.
            PropertyInfo keyProperty = key.GetType().GetProperty(
                "Key",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (keyProperty == null)
                throw new PlatformNotSupportedException(
                    $"Cannot set smart card PIN: key type '{keyType}' does not expose a CngKey property. " +
                    "This platform may not support PIN injection via CNG. " +
                    "Consider using a PKCS#11 provider (e.g. Pkcs11Interop) instead.");

            // The as cast yields null when the property holds another type, and this case gets its
            // own message separate from a missing property.
            CngKey cngKey = keyProperty.GetValue(key) as CngKey;
            if (cngKey == null)
                throw new PlatformNotSupportedException(
                    $"Cannot set smart card PIN: the 'Key' property on '{keyType}' is not a CngKey instance. " +
                    "Non-Windows platforms (Linux/macOS) use OpenSSL and do not support CNG PIN injection. " +
                    "Consider using a PKCS#11 provider (e.g. Pkcs11Interop) for smart card PIN management.");

            SetPin(cngKey, pin);
        }
    }
}
