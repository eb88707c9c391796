using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MiroDor.Certificates
{
    /// <summary>
    /// CryptoAPI calls that give a PIN to a key held by a legacy (CAPI) smart card provider.
    /// Windows only.
    /// </summary>
    internal static class CapiNativeMethods
    {
        private const uint CRYPT_SILENT = 0x40;
        private const uint PP_KEYEXCHANGE_PIN = 32;
        private const uint CERT_KEY_PROV_HANDLE_PROP_ID = 1;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, int dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, uint dwFlags, IntPtr pvData);

        /// <summary>
        /// Opens the key container silently, sets its key-exchange PIN and attaches the provider
        /// handle to the certificate context, so later use of the key needs no prompt.
        /// </summary>
        internal static void SetPin(X509Certificate2 certificate, CspKeyContainerInfo keyContainer, string pin)
        {
            IntPtr provider = IntPtr.Zero;
            Check(CryptAcquireContext(ref provider, keyContainer.KeyContainerName, keyContainer.ProviderName, keyContainer.ProviderType, CRYPT_SILENT));
            // The PIN is read as a NUL-terminated ASCII string.
            Check(CryptSetProvParam(provider, PP_KEYEXCHANGE_PIN, Encoding.ASCII.GetBytes(pin + "\0"), 0));
            Check(CertSetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_HANDLE_PROP_ID, 0, provider));
        }

        private static void Check(bool succeeded)
        {
            if (!succeeded)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
