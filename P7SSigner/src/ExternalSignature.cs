/*
 * Signs on a PKCS#11 token through IExternalSignature. Each ApplySignature call loads the driver,
 * opens a read-only session on the chosen slot and logs in with the PIN. It then finds the private
 * key that matches PKCS11SignatureCertificate, which must be set beforehand, and has the token
 * hash and sign the data with a mechanism chosen from the hash OID.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MiroDor.Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Crypto.Parameters;

namespace P7SSigner
{
    /// <summary>
    /// Signs on a PKCS#11 token with the private key of PKCS11SignatureCertificate: the RSA key
    /// on the token whose modulus and public exponent are the certificate's.
    /// </summary>
    class ExternalSignature : IExternalSignature
    {
        private static readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        private readonly string driverPath;
        private readonly string pin;
        private readonly int slotNumber;

        public ExternalSignature(string driverPath, string pin, int slotNumber)
        {
            this.driverPath = driverPath;
            this.pin = pin;
            this.slotNumber = slotNumber;
        }

        public X509Certificate2 PKCS11SignatureCertificate { get; set; }

        public byte[] ApplySignature(byte[] data, Oid hashAlgorithm)
        {
            // The key is found through the certificate's public key; the cast needs an RSA
            // certificate and throws for any other key type.
            RsaKeyParameters publicKey = (RsaKeyParameters)new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(PKCS11SignatureCertificate.RawData).GetPublicKey();
            // The driver is loaded, and a session is opened and logged in, on every call; both are
            // disposed when the using blocks end. slotNumber is a position in the list of slots
            // that have a token, so 0 is the first such slot and not slot ID 0.
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, driverPath, AppType.SingleThreaded))
            using (ISession session = library.GetSlotList(SlotsType.WithTokenPresent)[slotNumber].OpenSession(SessionType.ReadOnly))
            {
                session.Login(CKU.CKU_USER, pin);
                // ToByteArrayUnsigned gives big-endian bytes with no sign byte, the form in which
                // the token stores the modulus and the exponent.
                List<IObjectHandle> keys = session.FindAllObjects(new List<IObjectAttribute>
                {
                    factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
                    factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, publicKey.Modulus.ToByteArrayUnsigned()),
                    factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, publicKey.Exponent.ToByteArrayUnsigned())
                });
                if (keys.Count == 0)
                    throw new CryptographicException("Private key of the selected certificate was not found on the device.");
                // When several keys match, the first one found is used; the mechanism hashes on
                // the token, so the data goes in unhashed.
                return session.Sign(factories.MechanismFactory.Create(GetMechanism(hashAlgorithm)), keys[0], data);
            }
        }

        /// <summary>
        /// Maps the standard OIDs of SHA-1, SHA-384, SHA-512 and SHA-256 to the matching
        /// hash-and-sign mechanisms with PKCS#1 v1.5 padding; any other OID throws.
        /// </summary>
        private static CKM GetMechanism(Oid hashAlgorithm)
        {
            switch (hashAlgorithm.Value)
            {
                case "1.3.14.3.2.26":
                    return CKM.CKM_SHA1_RSA_PKCS;
                case "2.16.840.1.101.3.4.2.2":
                    return CKM.CKM_SHA384_RSA_PKCS;
                case "2.16.840.1.101.3.4.2.3":
                    return CKM.CKM_SHA512_RSA_PKCS;
                case "2.16.840.1.101.3.4.2.1":
                    return CKM.CKM_SHA256_RSA_PKCS;
                default:
                    throw new CryptographicException("Unsupported hash algorithm: " + hashAlgorithm.Value + ".");
            }
        }
    }
}
