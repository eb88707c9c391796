using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MiroDor.Certificates
{
    /// <summary>
    /// Helpers for working with ECDSA private keys of X.509 certificates.
    /// <para />
    /// When .NET cannot provide the ECDSA private key of a certificate, the key is opened
    /// through CNG, which determines its algorithm on its own.
    /// </summary>
    internal static class EcdsaPrivateKey
    {
        /// <summary>
        /// OID of the id-ecPublicKey algorithm; certificates whose key algorithm is not this value
        /// are not treated as ECDSA here.
        /// </summary>
        internal const string EcPublicKeyOid = "1.2.840.10045.2.1";

        internal static bool IsEcCertificate(X509Certificate2 certificate)
        {
            return certificate != null && certificate.GetKeyAlgorithm() == EcPublicKeyOid;
        }

        /// <summary>Gets the ECDsa private key of the certificate.</summary>
        /// <exception cref="CryptographicException">If the key is not available or cannot be used.</exception>
        internal static ECDsa Get(X509Certificate2 certificate)
        {
            if (certificate == null) throw new ArgumentNullException("certificate");
            if (!certificate.HasPrivateKey) throw new CryptographicException("The private key for this certificate was not found.");

            Exception netError = null;

            // GetECDsaPrivateKey can return null or throw when .NET cannot reach the key; both
            // cases fall through to the checks below, and any exception is kept as the inner cause
            // of the final error.
            try
            {
                ECDsa key = certificate.GetECDsaPrivateKey();
                if (key != null) return key;
            }
            catch (ArgumentNullException ex) { netError = ex; }
            catch (CryptographicException ex) { netError = ex; }

            // Explicitly specified curve parameters cannot be used by Windows at all.
            if (HasExplicitCurveParameters(certificate))
                throw new CryptographicException("The ECDSA key of the certificate uses explicit curve parameters instead of a named curve (RFC 5480 requires a named curve, for example P-256). Windows cannot use such a private key, so the certificate cannot be used from a PFX file or from the Windows store. Generate the certificate again with a named curve.", netError);

            // The CNG fallback calls crypt32.dll and CNG, so it can only work on Windows NT; on
            // other platforms the original .NET error is reported.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new CryptographicException("The ECDSA private key of the certificate cannot be accessed" + (netError != null ? ": " + netError.Message : ".") , netError);

            // Last resort - open the key through CNG; CNG determines the algorithm
            // by itself (the same path Windows uses while signing with this certificate).
            CngKey cngKey = OpenCngPrivateKey(certificate, netError);
            // ECDsaCng is built from the CngKey handle and the local handle is then disposed; the
            // returned ECDsa is owned by the caller and must be disposed by it.
            try
            {
                return new ECDsaCng(cngKey);
            }
            finally
            {
                cngKey.Dispose();
            }
        }

        /// <summary>Validates that the ECDsa private key of the certificate can be used.</summary>
        internal static void Check(X509Certificate2 certificate)
        {
            // Opening and at once disposing the key turns every failure of Get into an exception
            // here without leaving a key open.
            using (Get(certificate)) {}
        }

        /// <summary>True if the ECDSA key is based on explicitly specified curve parameters (ECPARAMETERS), not on a named curve - RFC 5480 requires a named curve.</summary>
        private static bool HasExplicitCurveParameters(X509Certificate2 certificate)
        {
            // The EC key parameters are either an OID (tag 0x06) naming the curve or a SEQUENCE
            // (tag 0x30) of explicit parameters; missing or empty parameters are treated as
            // explicit as well.
            byte[] parameters = certificate.PublicKey.EncodedParameters.RawData;
            return parameters == null || parameters.Length == 0 || parameters[0] != 0x06; // a named curve is identified by the OID (tag 06), explicit parameters are a sequence (tag 30)
        }

        private static CngKey OpenCngPrivateKey(X509Certificate2 certificate, Exception netError)
        {
            // The .NET error message is appended to every error below, so the cause of the first
            // failed attempt is not lost.
            string extra = netError != null ? " (" + netError.Message.Trim() + ")" : string.Empty;

            CRYPT_KEY_PROV_INFO info;
            if (!TryGetKeyProvInfo(certificate, out info))
                throw new CryptographicException("The ECDSA private key of the certificate cannot be accessed: the certificate has no key provider information" + extra + ".", netError);

            string provider = string.IsNullOrEmpty(info.pwszProvName) ? "(unknown provider)" : info.pwszProvName;
            // A nonzero provider type marks a CryptoAPI provider; only CNG key storage providers
            // report type 0, and only they can be opened with CngKey.Open.
            if (info.dwProvType != 0) // CAPI key - this method is only for CNG ones
                throw new CryptographicException("The private key of the certificate is in the CryptoAPI provider '" + provider + "', which cannot hold ECDSA keys" + extra + ".", netError);

            if (string.IsNullOrEmpty(info.pwszContainerName))
                throw new CryptographicException("The ECDSA private key of the certificate does not exist: the certificate refers to a key without a name of '" + provider + "'. Windows does not save the ECDSA key of a PFX file whose key has no friendly name when the certificate is installed in a certificate store. Install the certificate again from a PFX file whose key has a friendly name, or use the PFX file.", netError);

            // CRYPT_MACHINE_KEYSET in dwFlags says the key lives in the machine key store; opening
            // it as a user key would not find it.
            bool machine = (info.dwFlags & CryptMachineKeyset) != 0;
            try
            {
                CngKeyOpenOptions options = machine ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;
                return CngKey.Open(info.pwszContainerName, new CngProvider(info.pwszProvName), options);
            }
            catch (CryptographicException ex)
            {
                // The machine case adds a hint because machine keys fail to open mostly when the
                // process account has no read access to the key file.
                throw new CryptographicException("The ECDSA private key '" + info.pwszContainerName + "' (" + (machine ? "machine" : "user") + " key of '" + provider + "') cannot be opened: " + ex.Message.Trim() + (machine ? " The account that runs the application needs read access to the private key of the certificate." : string.Empty), ex);
            }
        }

        private const uint CertKeyProvInfoPropId = 2; // CERT_KEY_PROV_INFO_PROP_ID
        private const uint CryptMachineKeyset = 0x00000020;

        /// <summary>
        /// Field order and Unicode strings must match the native CRYPT_KEY_PROV_INFO layout
        /// exactly, because PtrToStructure copies the buffer field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            public string pwszContainerName;
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        private static bool TryGetKeyProvInfo(X509Certificate2 certificate, out CRYPT_KEY_PROV_INFO info)
        {
            info = new CRYPT_KEY_PROV_INFO();

            uint size = 0;
            // The first call, with a null buffer, only asks for the needed size; it fails when the
            // certificate has no key provider property at all.
            if (!CertGetCertificateContextProperty(certificate.Handle, CertKeyProvInfoPropId, IntPtr.Zero, ref size))
                return false;

            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (!CertGetCertificateContextProperty(certificate.Handle, CertKeyProvInfoPropId, buffer, ref size))
                    return false;

                // The strings are copied into managed memory before the buffer is freed in the
                // finally block, so info stays usable afterwards.
                info = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(buffer, typeof(CRYPT_KEY_PROV_INFO));
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
