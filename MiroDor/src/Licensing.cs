using System;
using System.Security.Cryptography;
using System.Text;

namespace MiroDor
{
    /// <summary>
    /// Library licence check. A serial is "licensee:signature", where the signature is the
    /// vendor's RSA/SHA-256 signature of the licensee, in Base64. Only the vendor's public key is
    /// here; any serial that does not verify runs the library in demo mode.
    /// </summary>
    internal static class Licensing
    {
        private const string VendorPublicKeyModulus = "oK+x25iwDR2JwdUPBBKLXNnOlqQgmpsVRy13gVpY5j5HWHPQCH3i3u+QU7PTBW77xWyNRpuh0nJeotuuPefr1YkAYh79bZq184y4ht+RLsuECo5iIsrDgquyYxaF/Ycz1oed5AcPJn0kKQeGLLXAZ0Z75jHnaY3joJFGLnFSLqB8czHDNyLLdgWOfgSTOVUXItaDRbxawGGsmh/dHoTKMbDZSww22rEw1+7ktWBa9tQ2U9QwLTItafXix85mwtJC6HFQChb+YshE93KweWs3H0iZ6MNA3K6FFEWznQVBylEPTxZWocdRchiI2Pi51LeNlgGfd0EjQRsQdpqWy8+wXw==";

        private static bool demoMode = true;

        internal static void CheckLicense(string serial)
        {
            if (string.IsNullOrEmpty(serial))
                throw new ArgumentException("The library serial number is not set.");

            demoMode = !IsGenuine(serial);
        }

        internal static void ShowDemoMessage()
        {
            if (demoMode)
                Console.Error.WriteLine("MiroDor runs in demo mode: the serial number is not a licensed one.");
        }

        private static bool IsGenuine(string serial)
        {
            int separator = serial.LastIndexOf(':');
            if (separator <= 0)
                return false;
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(VendorPublicKeyModulus), Exponent = new byte[] { 1, 0, 1 } });
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(serial.Substring(0, separator)), Convert.FromBase64String(serial.Substring(separator + 1)),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
