/*
 * Sets a smart-card PIN on a certificate's private key so later private-key operations can use it.
 * The key algorithm's friendly name picks the branch. RSA first tries the CNG "SmartCardPin" key
 * property. If that fails, RSA falls back to legacy CryptoAPI calls through SafeNativeMethods. ECC
 * and DSA use only the CNG property.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MiroDor.Certificates;

internal static class X509Certificate2Extension
{
    public static void SetPinForPrivateKey(this X509Certificate2 certificate, string pin)
    {
        // A null or empty PIN returns before the certificate null check, so a null certificate
        // with no PIN does not throw.
        if (string.IsNullOrEmpty(pin))
            return;

        if (certificate == null)
            throw new ArgumentNullException("Digital certificate is not set.");

        // Keys named anything other than RSA, ECC or DSA match no branch, and the PIN is not set.
        if (new Oid(certificate.GetKeyAlgorithm()).FriendlyName == "RSA") //Not OID because Oid.FriendlyName is NOT equal OID name!
        {
            try
            {
                //for .NET 8
                byte[] pinBuffer;
                // Builds a NUL-terminated UTF-16 buffer: "1234" counts 8 bytes, gets a 10-byte
                // array, and the last two bytes stay zero.
                if (pin[pin.Length - 1] == '\0')
                {
                    pinBuffer = Encoding.Unicode.GetBytes(pin);
                }
                else
                {
                    pinBuffer = new byte[Encoding.Unicode.GetByteCount(pin) + 2];
                    Encoding.Unicode.GetBytes(pin, 0, pin.Length, pinBuffer, 0);
                }
                // The cast yields null for a non-CNG key, so the dereference throws and control
                // moves to the legacy path.
                var cngProperty = new CngProperty("SmartCardPin", pinBuffer, CngPropertyOptions.None);
                (certificate.GetRSAPrivateKey() as RSACng).Key.SetProperty(cngProperty);
            }
            catch (Exception e0)
            {
                // Order matters: acquire a silent context on the key's container, set the
                // key-exchange PIN on it, then attach that provider handle to the certificate
                // context.
                try
                {
                    // If this path also fails, the thrown exception joins both messages, CNG
                    // first.
                    var rsaLegacy = certificate.PrivateKey as RSACryptoServiceProvider;
                    var providerHandle = IntPtr.Zero;

                    // The legacy provider reads the PIN as a NUL-terminated ASCII string.
                    var pinBuffer = Encoding.ASCII.GetBytes(pin + "\0");
                    SafeNativeMethods.Execute(() => SafeNativeMethods.CryptAcquireContext(ref providerHandle, rsaLegacy.CspKeyContainerInfo.KeyContainerName,
                        rsaLegacy.CspKeyContainerInfo.ProviderName, rsaLegacy.CspKeyContainerInfo.ProviderType, SafeNativeMethods.CryptContextFlags.Silent));
                    SafeNativeMethods.Execute(() => SafeNativeMethods.CryptSetProvParam(providerHandle, SafeNativeMethods.CryptParameter.KeyExchangePin, pinBuffer, 0));
                    SafeNativeMethods.Execute(() => SafeNativeMethods.CertSetCertificateContextProperty(certificate.Handle,
                        SafeNativeMethods.CertificateProperty.CryptoProviderHandle, 0, providerHandle));
                }
                catch (Exception e1) { throw new Exception(e0.Message + "; " + e1.Message);
                }
            }
        }
        else if (new Oid(certificate.GetKeyAlgorithm()).FriendlyName == "ECC") //Not OID because Oid.FriendlyName is NOT equal OID name!
        {
            // There is no fallback here, so any failure, including a null ECDsaCng cast, reaches
            // the caller.
            byte[] pinBuffer;
            if (pin[pin.Length - 1] == '\0')
            {
                pinBuffer = Encoding.Unicode.GetBytes(pin);
            }
            else
            {
                pinBuffer = new byte[Encoding.Unicode.GetByteCount(pin) + 2];
                Encoding.Unicode.GetBytes(pin, 0, pin.Length, pinBuffer, 0);
            }
            var cngProperty = new CngProperty("SmartCardPin", pinBuffer, CngPropertyOptions.None);
            (certificate.GetECDsaPrivateKey() as ECDsaCng).Key.SetProperty(cngProperty);
        }
        else if (new Oid(certificate.GetKeyAlgorithm()).FriendlyName == "DSA") //Not OID because Oid.FriendlyName is NOT equal OID name!
        {
            // Same as ECC, with the key cast to DSACng.
            byte[] pinBuffer;
            if (pin[pin.Length - 1] == '\0')
            {
                pinBuffer = Encoding.Unicode.GetBytes(pin);
            }
            else
            {
                pinBuffer = new byte[Encoding.Unicode.GetByteCount(pin) + 2];
                Encoding.Unicode.GetBytes(pin, 0, pin.Length, pinBuffer, 0);
            }
            var cngProperty = new CngProperty("SmartCardPin", pinBuffer, CngPropertyOptions.None);
            (certificate.GetDSAPrivateKey() as DSACng).Key.SetProperty(cngProperty);
        }
    }
}
