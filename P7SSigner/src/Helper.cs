/*
 * Builds a configured CAdES/CMS signer from a settings file and supplies the certificate helpers
 * it needs. BuildSignatureObject reads the settings and picks the signing certificate from one of
 * three sources: the Windows store, a PFX file, or a PKCS#11 token behind an external signature
 * provider. It then sets hashing, timestamping, detached mode and the signature standard. As a
 * side effect it writes two library statics and this class's own signatureFormatExtension, which
 * later callers use to name output files. TestPkcs11Connection checks a token on its own and signs
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using MiroDor;
using MiroDor.Cades;
using System.IO;
using MiroDor.Certificates;

namespace P7SSigner
{
    static class Helper
    {
        /// <summary>
        /// The static initializer runs once, so this holds the value FrmMain.doNotsignSignedFiles
        /// had when Helper was first used. Later changes to that field do not reach new
        /// CadesSignature objects.
        /// </summary>
        internal static string doNotSignSignedFile = FrmMain.doNotsignSignedFiles;

        /// <summary>
        /// Extension appended to output files when a folder is signed. It starts as "p7s" and is
        /// overwritten, lower-cased, from the configuration each time BuildSignatureObject runs.
        /// </summary>
        public static string signatureFormatExtension = "p7s";

        /// <summary>
        /// Returns the key container's provider name, or an empty string if anything throws. That
        /// includes a private key that is not an RSACryptoServiceProvider: the cast gives null and
        /// the property access fails inside the try.
        /// </summary>
        public static string getCSPName(X509Certificate2 cert)
        {
            string cspName = string.Empty;
            try
            {
                System.Security.Cryptography.RSACryptoServiceProvider csp = cert.PrivateKey as System.Security.Cryptography.RSACryptoServiceProvider;
                cspName = csp.CspKeyContainerInfo.ProviderName;
            }
            catch { }

            return cspName;
        }

        /// <summary>
        /// Produces a one-line description for display. The provider part is left out when
        /// getCSPName returns empty. The date follows the current culture's short date format.
        /// </summary>
        public static string getCertificateInfo(X509Certificate2 cert, string certificateLocation)
        {
            string information="";
            try
            {
                string cspName = getCSPName(cert);
                if (!string.IsNullOrEmpty(cspName))
                {
                    cspName = ", Certificate Service Provider: " + cspName;
                }
                information = "Current certificate was issued to: " + cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) + ", Valid until: " + cert.NotAfter.ToShortDateString() + cspName + ", Location: " + certificateLocation;
            }
            catch
            {
                throw;
            }

            return information;
        }

        /// <summary>
        /// Any store value other than FrmMain.currentUserCertificateStoreDescription selects the
        /// LocalMachine personal store. Returns the first certificate whose thumbprint matches, or
        /// null when none matches or any step throws.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificateFromStore(string store, string thumbprint)
        {
            System.Security.Cryptography.X509Certificates.X509Store digitalCertificateStore = new System.Security.Cryptography.X509Certificates.X509Store();

            System.Security.Cryptography.X509Certificates.X509Certificate2Collection foundCertificates = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();

            try
            {
                if (store != FrmMain.currentUserCertificateStoreDescription)
                {
                    digitalCertificateStore = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My,
                         System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);

                }
                else
                {
                    digitalCertificateStore = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My,
                        System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                }

                // OpenExistingOnly makes Open fail, and the method return null, if the store does
                // not exist; it is never created.
                digitalCertificateStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);

                // validOnly is false, so expired or untrusted certificates are still returned.
                foundCertificates = digitalCertificateStore.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, thumbprint, false);

                if (foundCertificates.Count == 0)
                {
                    return null;
                }

                return foundCertificates[0];
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on every path, including the early null returns.
                digitalCertificateStore.Close();
            }

        }

        /// <summary>
        /// Matching is exact and case-sensitive. Any other string, such as "sha256" or null, falls
        /// through to SHA1.
        /// </summary>
        public static HashAlgorithm GetHashAlgorithm(string hashAlgorithm)
        {
            if (hashAlgorithm == "SHA1")
            {
                return HashAlgorithm.SHA1;
            }
            if (hashAlgorithm == "SHA256")
            {
                return HashAlgorithm.SHA256;
            }
            if (hashAlgorithm == "SHA384")
            {
                return HashAlgorithm.SHA384;
            }
            if (hashAlgorithm == "SHA512")
            {
                return HashAlgorithm.SHA512;
            }

            return HashAlgorithm.SHA1;
        }

        public static CadesSignature BuildSignatureObject()
        {
            return BuildSignatureObject(Txt.defaultConfigurationFile);
        }


        /// <summary>
        /// Each call builds a fresh signer. Any failure propagates to the caller; a missing
        /// certificate and a PFX load error are raised here as plain Exceptions with their own
        /// messages.
        /// </summary>
        public static CadesSignature BuildSignatureObject(string configurationFile)
        {
            try
            {
                //Create new CadesSignature object
                CadesSignature signature = new CadesSignature(doNotSignSignedFile);
                // The token provider and the PIN are statics of the library: an earlier configuration's
                // must not sign for this one.
                MiroDor.Certificates.DigitalCertificate.UseExternalSignatureProvider = null;
                MiroDor.Certificates.DigitalCertificate.SmartCardPin = null;

                //Create settings object by default settings file
                Settings settings = new Settings(configurationFile);
                // ReadConfiguration must run before any settings property below is read.
                settings.ReadConfiguration();

                //Microsoft certificate store digital signature certificate
                if (settings.CertificateLocation == Txt.DigitalCertificateLocation.microsoftStore)
                {
                    // A thumbprint that is not found yields null here, which the validation below
                    // turns into an exception.
                    signature.DigitalSignatureCertificate = GetCertificateFromStore(settings.CertificateStore, settings.MicrosoftStoreDigitalCertificateThumbprint);
                    if ((settings.UseSmartCardPIN) && (!string.IsNullOrEmpty(settings.SmartCardPIN)))
                    {
                        // The PIN is set only when it is enabled and not empty. It goes into a
                        // static of the library, so it stays in effect for later signatures in the
                        // same process until the next configuration is built.
                        MiroDor.Certificates.DigitalCertificate.SmartCardPin = settings.SmartCardPIN;
                    }
                }

                //Pfx file digital signature certificate
                if (settings.CertificateLocation == Txt.DigitalCertificateLocation.pfxFile)
                {
                    try
                    {
                        signature.DigitalSignatureCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(settings.PFXFileDigitalCertificatePath, settings.PFXDigitalCertificatePassword);
                    }
                    catch (Exception exc)
                    {
                        // Only the message of the original exception is kept; the inner exception
                        // is not attached.
                        throw new Exception("PFX digital signature certificate error: " + exc.Message);
                    }
                }

                if (settings.CertificateLocation == Txt.DigitalCertificateLocation.pkcs11)
                {
                    // Only the public certificate comes from this file. Private-key operations go
                    // to the token through the ExternalSignature provider below, which is handed
                    // this same certificate.
                    signature.DigitalSignatureCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(File.ReadAllBytes(settings.PKCS11CertificateFile));

                    ExternalSignature pkcs11externalSignature = new ExternalSignature(settings.PKCS11DriverPath, settings.PKCS11Pin, settings.PKCS11SlotNumber);
                    pkcs11externalSignature.PKCS11SignatureCertificate = signature.DigitalSignatureCertificate;
                    // This is a static assignment. Every later signing in this process goes
                    // through this provider until the next configuration is built.
                    MiroDor.Certificates.DigitalCertificate.UseExternalSignatureProvider = pkcs11externalSignature;
                    
                }




                //Validate
                if (signature.DigitalSignatureCertificate == null)
                {
                    // Reached when no location branch assigned a certificate, or the store lookup
                    // returned null.
                    throw new Exception("Digital signature certificate is not set.");
                }

                signature.HashAlgorithm = GetHashAlgorithm(settings.DigitalSignatureHashAlgorithm);

                // Updates the shared static, so later folder signing in Program names outputs with
                // this format; "P7M", for example, becomes "p7m".
                signatureFormatExtension = settings.FileFormat.ToLower();
                //Get timestamping configuration
                if (settings.TimestampDocument)
                {
                    // new Uri throws on a malformed URL, which aborts the whole build.
                    signature.TimeStamping.ServerUrl = new Uri(settings.TimeStampServerURL);
                    if (settings.TimeStampRequiresAuthentication)
                    {
                        signature.TimeStamping.UserName = settings.TimeStampUserName;
                        signature.TimeStamping.Password = settings.TimeStampServerPassword;
                    }

                    if (settings.TimeStampRequiresPolicy)
                    {

                        // The policy text is passed straight to Oid; the library, not this code,
                        // interprets it.
                        signature.TimeStamping.PolicyOid = new System.Security.Cryptography.Oid(settings.TimeStampPolicy);
                    }

                    signature.TimeStamping.UseNonce = settings.TimeStampUseNonce;
                    signature.TimeStamping.HashAlgorithm = GetHashAlgorithm(settings.TimeStampHashAlgorithm);
                }

                signature.IsDetachedSignature = settings.IsDetachedSignature;

                // CAdES-BES is the default. Unrecognised or differently cased values keep it, and
                // "CAdES" maps to it explicitly.
                signature.SignatureStandard = CadesSignatureStandard.CadesBes;
                if (settings.SignatureStandard == "CAdES") { signature.SignatureStandard = CadesSignatureStandard.CadesBes; }
                if (settings.SignatureStandard == "CMS") { signature.SignatureStandard = CadesSignatureStandard.Cms; }
                if (settings.SignatureStandard == "CAdES-C") { signature.SignatureStandard = CadesSignatureStandard.CadesC; }
                if (settings.SignatureStandard == "CAdES-XL")
                {
                    signature.SignatureStandard = CadesSignatureStandard.CadesXL;
                }

                return signature;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Checks that a token can sign with the given certificate without signing anything. It
        /// returns normally on success and throws a descriptive exception at the first failed
        /// check.
        /// </summary>
        public static void TestPkcs11Connection(string pkcs11LibraryPath, int slotNumber, string smartCardPin, System.Security.Cryptography.X509Certificates.X509Certificate2 pkcs11SignatureCertificate)
        {
            try
            {
                // Create instance of Pkcs11 class
                using (Net.Pkcs11Interop.HighLevelAPI.Pkcs11 pkcs11Lib = new Net.Pkcs11Interop.HighLevelAPI.Pkcs11(pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.SingleThreaded))
                {
                    // Get list of all available slots with tokens
                    int slotCount = pkcs11Lib.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent).Count;

                    // Only slots that currently hold a token are counted.
                    if (slotCount == 0)
                    {
                        throw new System.Security.Cryptography.CryptographicException("PKCS#11 device is not present.");
                    }

                    // Slots are numbered from zero: with slotCount 2, numbers 0 and 1 pass and 2
                    // throws.
                    if (slotNumber > (slotCount - 1))
                    {
                        throw new System.Security.Cryptography.CryptographicException("Total number of slots on the device are: " + slotCount + ". The first slot is: 0");
                    }

                    Net.Pkcs11Interop.HighLevelAPI.Slot slot = pkcs11Lib.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent)[slotNumber];

                    // A read-only session is enough because the method only logs in and searches.
                    using (Net.Pkcs11Interop.HighLevelAPI.Session session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                    {
                        // Log in as a normal user
                        session.Login(Net.Pkcs11Interop.Common.CKU.CKU_USER, smartCardPin);


                        Org.BouncyCastle.X509.X509CertificateParser certificateParser = new Org.BouncyCastle.X509.X509CertificateParser();
                        Org.BouncyCastle.X509.X509Certificate signingCertificate = certificateParser.ReadCertificate(pkcs11SignatureCertificate.RawData);

                        //Get public key
                        Org.BouncyCastle.Crypto.AsymmetricKeyParameter publicKey = signingCertificate.GetPublicKey();

                        // The key search below matches on RSA modulus and exponent, so other key
                        // types are refused here.
                        if (!(publicKey is Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters))
                        {
                            throw new NotSupportedException("Only RSA keys are supported.");
                        }



                        // Specify which attributes should be found
                        List<Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute> privateKeyAttributesToFind = new List<Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute>();
                        // This first search only proves the token holds at least one RSA private
                        // key, so its error can differ from the more specific one further down.
                        privateKeyAttributesToFind.Add(new Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute(Net.Pkcs11Interop.Common.CKA.CKA_CLASS, Net.Pkcs11Interop.Common.CKO.CKO_PRIVATE_KEY));
                        privateKeyAttributesToFind.Add(new Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute(Net.Pkcs11Interop.Common.CKA.CKA_KEY_TYPE, Net.Pkcs11Interop.Common.CKK.CKK_RSA));

                        // Look for private key
                        List<Net.Pkcs11Interop.HighLevelAPI.ObjectHandle> privateKeyHandles = session.FindAllObjects(privateKeyAttributesToFind);
                        if (privateKeyHandles.Count == 0)
                        {
                            throw new System.Security.Cryptography.CryptographicException("No keys was not found on the device.");
                        }



                        Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters rsaPublicKey = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)publicKey;

                        // Specify which attributes should be found
                        List<Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute> privateKeySearchTemplate = new List<Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute>();
                        privateKeySearchTemplate.Add(new Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute(Net.Pkcs11Interop.Common.CKA.CKA_CLASS, Net.Pkcs11Interop.Common.CKO.CKO_PRIVATE_KEY));
                        privateKeySearchTemplate.Add(new Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute(Net.Pkcs11Interop.Common.CKA.CKA_KEY_TYPE, Net.Pkcs11Interop.Common.CKK.CKK_RSA));
                        // ToByteArrayUnsigned gives big-endian bytes with no sign byte, the form
                        // PKCS#11 uses for these big-integer attributes, so an exact byte match
                        // identifies the key pair.
                        privateKeySearchTemplate.Add(new Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute(Net.Pkcs11Interop.Common.CKA.CKA_MODULUS, rsaPublicKey.Modulus.ToByteArrayUnsigned()));
                        privateKeySearchTemplate.Add(new Net.Pkcs11Interop.HighLevelAPI.ObjectAttribute(Net.Pkcs11Interop.Common.CKA.CKA_PUBLIC_EXPONENT, rsaPublicKey.Exponent.ToByteArrayUnsigned()));

                        // Look for private key corresponding to the public key used by certificate 
                        List<Net.Pkcs11Interop.HighLevelAPI.ObjectHandle> signingKeyHandles = session.FindAllObjects(privateKeySearchTemplate);

                        // Check if the private key was found
                        if (signingKeyHandles.Count == 0)
                        {
                            // Thrown when RSA keys exist but none pairs with the certificate's
                            // public key.
                            throw new System.Security.Cryptography.CryptographicException("Private key of the selected certificate was not found on the device.");
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
