/*
 * Builds CMS/CAdES signatures over a file or byte array and can extend them with timestamps and
 * validation data. ApplyDigitalSignature checks its inputs and then calls either SignMsg or
 * SignMsgTSA. SignMsg creates the base signature, either with the .NET SignedCms class or with the
 * BouncyCastle generator. SignMsgTSA wraps SignMsg and adds a signature timestamp from the
 * configured server. For the C, XL, LT and A standards, AddIdAaEtsAttributes then adds certificate
 * and revocation references and values, plus further timestamps. Downloaded CRLs are cached in
 * instance fields, so one instance reuses them across calls.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.X509;
using System.IO;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509.Qualified;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using System.Security.Cryptography.Xml;
using Org.BouncyCastle.X509.Store;
using MiroDor.Timestamping;
using MiroDor.Certificates;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace MiroDor.Cades
{
    #region Cades Signature Class

    /// <summary>
    /// Cades signature class
    /// </summary>
    /// <example>
    /// This sample shows how to create a CAdES compliant digital signature.
    /// <code>
    /// string dataFilesPath = @"c:\DataFiles";
    /// string tokenPin = "1234";
    /// // Select the digital certificate used to generate digital signature on current CAdES signature object
    /// // By default the library is configured to use a valid digital certificate from the first smart card reader
    /// X509Certificate2 selectedCertificate = MiroDor.Certificates.DigitalCertificate.DefaultCertificate(tokenPin);
    /// // Create a new CAdES signature object
    /// CadesSignature cadesSignature = new CadesSignature(librarySerialNumberLicense);
    /// // Set the digital signature certificate used to generate digital signature on current CAdES signature object
    /// cadesSignature.DigitalSignatureCertificate = selectedCertificate;
    /// // Set the hash algorithm used to create the digital signature
    /// cadesSignature.HashAlgorithm = MiroDor.HashAlgorithm.SHA256;
    /// // Set the signature standard (CAdES-BES, CAdES-C, CAdES-XL...)
    /// cadesSignature.SignatureStandard = CadesSignatureStandard.CadesXL;
    /// // If this is a detached signature, the datafile will not be stored in the signature container
    /// cadesSignature.IsDetachedSignature = true;
    /// // Sign the datafile content and create CAdES compliant signature
    /// byte[] signature = cadesSignature.ApplyDigitalSignature(Path.Combine(dataFilesPath, "F0002.doc"));
    /// // Save the created digital signature
    /// File.WriteAllBytes(Path.Combine(dataFilesPath, "F0002.p7s"), signature);
    /// </code>
    /// </example>
    public class CadesSignature
    {
        #region Contants

        /// <summary>
        /// The hash constants are friendly names that System.Security.Cryptography.Oid resolves to
        /// the real algorithm OIDs wherever a digest algorithm is chosen below.
        /// </summary>
        private const string _SHA1_ = "sha1";
        private const string _SHA256_ = "sha256";
        private const string _SHA384_ = "sha384";
        private const string _SHA512_ = "sha512";
        private const string _MD5_ = "md5";
        /// <summary>
        /// Type OID of the unsigned attribute that SignMsgTSA builds around the timestamp token.
        /// </summary>
        private const string _ID_TIME_STAMP_TOKEN_ = "1.2.840.113549.1.9.16.2.14";
        /// <summary>
        /// Content type passed to every Generate call in CadesBouncyCastleSignature.
        /// </summary>
        private const string _PKCS7_DATA_ = "1.2.840.113549.1.7.1";

        #endregion

        #region Private members

        /// <summary>
        /// Encoded CRLs collected by DownloadChainRevocationInfo. The constructor creates the list
        /// and nothing replaces it, so it is never null, and it keeps its entries for the life of
        /// the instance.
        /// </summary>
        private List<byte[]> CRLRevocationInfo;
        /// <summary>
        /// Signature policy set by SetSignaturePolicyInformation; null adds none.
        /// </summary>
        private Org.BouncyCastle.Asn1.Esf.SignaturePolicyIdentifier signaturePolicy;
        /// <summary>
        /// Encoded OCSP responses. DownloadChainRevocationInfo rebuilds this list on each call when
        /// IncludeOCSPRevocationInfo is set; otherwise it keeps its earlier content.
        /// </summary>
        private List<byte[]> OCSPRevocationInfo;
        /// <summary>
        /// Once true, DownloadChainRevocationInfo skips the CRL download, so every later signature
        /// from this instance reuses the first set of CRLs.
        /// </summary>
        private bool crlIsDownloaded;
        /// <summary>
        /// Rough byte total of the revocation data. DownloadChainRevocationInfo sets it once, when
        /// the CRLs are first downloaded.
        /// </summary>
        private int CRLSize;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the maximum size allowed for a CRL
        /// </summary>
        /// <value>
        /// Maximum size of a CRL
        /// </value>
        public int MaxCrlSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if OCSP revocation information should be included in digital signature
        /// </summary>
        /// <value>
        /// 	<c>true</c> if OCSP signtaure should be included; otherwise, <c>false</c>.
        /// </value>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IncludeOCSPRevocationInfo { get; set; }

        /// <summary>
        /// Gets or sets the signature standard used to generate digital signature
        /// </summary>
        /// <remarks>
        /// For example CadesBes, CadesC, CadesLT, CadesXL or CadesA
        /// </remarks>
        public CadesSignatureStandard SignatureStandard { get; set; }

        /// <summary>
        /// Gets or sets the digital certificate used when applying digital signature
        /// </summary>
        /// <value>
        /// A valid digital certificate of type 'X509Certificate2'
        /// </value>
        /// <remarks>
        /// If this value is not set a 'NullReferenceException' exception is raised when the 'ApplyDigitalSignature' method is called
        /// </remarks>
        public X509Certificate2 DigitalSignatureCertificate { get; set; }

        /// <summary>
        /// Gets or sets the hash algorithm used when applying digital signature
        /// </summary>
        /// <value>
        /// SHA1, SHA256, SHA384 or SHA512
        /// </value>
        public HashAlgorithm HashAlgorithm { get; set; }

        /// <summary>
        /// Gets or sets the timestamp server settings
        /// </summary>
        public TimestampSettings TimeStamping { get; set; }

        /// <summary>
        /// Gets or sets the value indicating if digital signature is detached 
        /// </summary>
        /// <value>
        /// <c>true</c> if the signed data is not stored in the signature container; otherwise, <c>false</c>.
        /// </value>
        public bool IsDetachedSignature { get; set; }

        #endregion

        #region Methods
        /// <summary>
        /// Applies the digital signature to existing datafile and returns the data that can be transmited or saved
        /// </summary>
        /// <param name="inputFile">Full path to the existing datafile.</param>
        /// <returns>Digital signature in Bytes</returns>
        public byte[] ApplyDigitalSignature(string inputFile)
        {
            // The catch only rethrows, so callers see the original exception unchanged.
            try
            {
                // The file is read whole into memory below, so its size is bounded by available
                // memory.
                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }
                // The NullReferenceException is thrown on purpose, with a library message, before
                // any token logon or network access.
                if (DigitalSignatureCertificate == null)
                {
                    throw new NullReferenceException(CustomExceptions.DigitalCertificateIsNotSet);
                }

                // A non-null ServerUrl selects the timestamped path. The constructor sets
                // TimeStamping to a new object, so it is null only if a caller assigned null, and
                // then this line throws.
                if (TimeStamping.ServerUrl != null)
                    return SignMsgTSA(File.ReadAllBytes(inputFile), DigitalSignatureCertificate);
                else
                    return SignMsg(File.ReadAllBytes(inputFile), DigitalSignatureCertificate);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Applies the digital signature to existing array and returns the data that can be transmited or saved
        /// </summary>
        /// <param name="unsignedArray">The unSigned array.</param>
        /// <returns>Digital signature in Bytes</returns>
        public byte[] ApplyDigitalSignature(byte[] unsignedArray)
        {
            // Same flow as the file overload, except there is no file check and the array is
            // signed as given.
            try
            {
                if (DigitalSignatureCertificate == null)
                {
                    throw new NullReferenceException(CustomExceptions.DigitalCertificateIsNotSet);
                }

                // The timestamp decision uses the same ServerUrl test as the file overload, so
                // both entry points produce identical output for identical bytes.
                if (TimeStamping.ServerUrl != null)
                    return SignMsgTSA(unsignedArray, DigitalSignatureCertificate);
                else
                    return SignMsg(unsignedArray, DigitalSignatureCertificate);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sets the signature policy information required by CadesEpes signature standard
        /// </summary>
        /// <param name="policyIdentifier">OID of the signature policy</param>
        /// <param name="policyHash">Policy hash value</param>
        /// <param name="policyDigestAlgorithm">Policy hash algorithm</param>
        /// <param name="policyUrl">Location of the policy document</param>
        public void SetSignaturePolicyInformation(String policyIdentifier, byte[] policyHash, String policyDigestAlgorithm, String policyUrl)
        {
            // Only the digest algorithm is checked here. A null policyIdentifier fails later at
            // Replace with a NullReferenceException.
            if (String.IsNullOrEmpty(policyDigestAlgorithm))
                throw new Exception("Policy hash algorithm is invalid"); ;

            // policyDigestAlgorithm is passed to AlgorithmIdentifier as a dotted OID string, not a
            // friendly name.
            SigPolicyQualifierInfo spUri = null;
            if (!String.IsNullOrEmpty(policyUrl))
            {
                // If no URL is given, spUri stays null and the policy carries no qualifiers.
                spUri = new SigPolicyQualifierInfo(PkcsObjectIdentifiers.IdSpqEtsUri, new DerIA5String(policyUrl));
            }
            // It applies to the later CAdES signatures of this instance.
            signaturePolicy = new Org.BouncyCastle.Asn1.Esf.SignaturePolicyIdentifier(new Org.BouncyCastle.Asn1.Esf.SignaturePolicyId
                (new DerObjectIdentifier(policyIdentifier.Replace("urn:oid:", "")),
                new OtherHashAlgAndValue(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(policyDigestAlgorithm),
                new DerOctetString(policyHash)), spUri == null ? null : new SigPolicyQualifierInfo[] { spUri }));
        }
        /// <summary>
        /// Collects OCSP responses for the first two links of the chain, then CRLs for every chain
        /// element. Only the CRLs are cached across calls. The outer empty catch means any failure
        /// leaves whatever was collected so far, and the signing carries on without the rest.
        /// </summary>
        private void DownloadChainRevocationInfo(X509Certificate2 signerCert)
        {
            try
            {
                #region Download OCSP response if check box is checked
                X509CertificateParser parser = new X509CertificateParser();
                // Built with revocation checking off. A null chain makes the OCSP indexing below
                // throw, and the inner catches swallow that.
                X509Chain chain = GetCertificateChain(signerCert);

                // The OCSP list is recreated here, so responses from an earlier signature are
                // dropped.
                if (IncludeOCSPRevocationInfo)
                {
                    OCSPRevocationInfo = new List<byte[]>();
                    try
                    {
                        // Asks about element 0 (the signer) with element 1 as its issuer. With a
                        // single-element chain the index throws, and the empty catch skips this
                        // response.
                        byte[] ocspBytes = MiroDor.Certificates.DigitalCertificate.GetOCSPResponse(parser.ReadCertificate(
                            chain.ChainElements[0].Certificate.RawData), parser.ReadCertificate(chain.ChainElements[1].Certificate.RawData));
                        if (ocspBytes != null)
                        {
                            OCSPRevocationInfo.Add(ocspBytes);
                        }
                    }
                    catch { }

                    // Asks about element 1 with element 2 as its issuer. A chain of fewer than
                    // three certificates leaves this step out silently.
                    try
                    {
                        byte[] ocspBytes = MiroDor.Certificates.DigitalCertificate.GetOCSPResponse(parser.ReadCertificate(
                            chain.ChainElements[1].Certificate.RawData), parser.ReadCertificate(chain.ChainElements[2].Certificate.RawData));
                        if (ocspBytes != null)
                        {
                            OCSPRevocationInfo.Add(ocspBytes);
                        }
                    }
                    catch { }
                }

                #endregion

                #region If CRL revocation info are not downloaded, download them.

                // This return comes after the OCSP refresh, so OCSP data is fetched on every call
                // while CRLs are fetched only once.
                if (crlIsDownloaded)
                    return;

                string crlUrl;
                // With a chain, each element's first HTTP distribution point is fetched, including
                // the root's if it has one. Without a chain, only the signer's CRL is fetched.
                if (chain != null)
                {
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        crlUrl = GetCertCRL(element.Certificate, false);
                        if (!string.IsNullOrEmpty(crlUrl))
                        {
                            byte[] crlBytes = HttpTransport.Get(new Uri(crlUrl));
                            // The size limit is strict: with the default 20971520, a CRL of
                            // exactly that many bytes is rejected.
                            if (crlBytes != null && crlBytes.Length < MaxCrlSize)
                            {
                                CRLRevocationInfo.Add(crlBytes);
                            }
                        }
                    }

                }
                else
                {
                    // This fallback runs only when GetCertificateChain returned null.
                    crlUrl = GetCertCRL(signerCert, false);
                    if (!string.IsNullOrEmpty(crlUrl))
                    {
                        byte[] crlBytes = HttpTransport.Get(new Uri(crlUrl));
                        if (crlBytes != null && crlBytes.Length < MaxCrlSize)
                        {
                            CRLRevocationInfo.Add(crlBytes);
                        }
                    }
                }
                // Each entry adds its length plus 20. For example, CRLs of 1000 and 500 bytes and
                // one OCSP response of 300 give 1020 + 520 + 320 = 1860.
                int crlSize = 0;
                foreach (var crl in CRLRevocationInfo)
                    crlSize += crl.Length + 20;
                foreach (var ocsp in OCSPRevocationInfo)
                    crlSize += ocsp.Length + 20;

                CRLSize = crlSize;
                // The flag is set only after a full pass. An exception above leaves it false, so
                // the next call tries the CRLs again.
                crlIsDownloaded = true;

                #endregion
            }
            catch
            {

            }
        }
        /// <summary>
        /// Returns the first matching URI among the certificate's CRL distribution points, or null.
        /// With isLdapUrl false it returns the first one starting with "http" (which also matches
        /// "https"). With true it returns the first one starting with "ldap". The prefix tests
        /// ignore case.
        /// </summary>
        private static string GetCertCRL(X509Certificate2 cert, bool isLdapUrl)
        {
            try
            {
                // The certificate is re-parsed with BouncyCastle to reach its raw extensions. Any
                // parse failure ends in the catch, which returns null.
                Org.BouncyCastle.Asn1.Asn1Object asn = Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(cert.RawData);
                Org.BouncyCastle.Asn1.X509.X509CertificateStructure obj = Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance(asn);
                Org.BouncyCastle.Asn1.X509.X509Extensions extensions = obj.TbsCertificate.Extensions;
                if (extensions == null) return null;
                // A certificate with no extensions has already returned null above, so this loop
                // only sees present extensions.
                foreach (DerObjectIdentifier oid in extensions.ExtensionOids)
                {
                    // Every extension value is decoded, not just the CRL one, so a malformed
                    // unrelated extension also makes the method return null.
                    Asn1Object oct = Asn1Object.FromByteArray(extensions.GetExtension(oid).Value.GetOctets());
                    if (oid.Equals(Org.BouncyCastle.Asn1.X509.X509Extensions.CrlDistributionPoints))
                    {
                        Org.BouncyCastle.Asn1.X509.CrlDistPoint distPoint = Org.BouncyCastle.Asn1.X509.CrlDistPoint.GetInstance(oct);
                        foreach (Org.BouncyCastle.Asn1.X509.DistributionPoint dPoint in distPoint.GetDistributionPoints())
                        {
                            Org.BouncyCastle.Asn1.X509.DistributionPointName dpn = dPoint.DistributionPointName;
                            // Distribution points given as a relative name, or with no name, are
                            // skipped.
                            if (dpn != null && dpn.PointType == Org.BouncyCastle.Asn1.X509.DistributionPointName.FullName)
                            {
                                Org.BouncyCastle.Asn1.X509.GeneralName[] genNames = Org.BouncyCastle.Asn1.X509.GeneralNames.GetInstance(dpn.Name).GetNames();

                                for (int i = 0; i < genNames.Length; i++)
                                {
                                    // A uniformResourceIdentifier is encoded as an IA5String.
                                    if (genNames[i].TagNo == Org.BouncyCastle.Asn1.X509.GeneralName.UniformResourceIdentifier)
                                    {
                                        string uri = Org.BouncyCastle.Asn1.DerIA5String.GetInstance(genNames[i].Name).GetString();
                                        // An HTTP URI found while looking for LDAP falls through
                                        // to the LDAP test and is ignored.
                                        if (uri.ToLower().StartsWith("http") && !isLdapUrl)
                                        {
                                            return uri;
                                        }
                                        // An LDAP URI found while looking for HTTP is passed over,
                                        // and the search continues with the next name.
                                        if (uri.ToLower().StartsWith("ldap"))
                                        {
                                            if (isLdapUrl)
                                            {
                                                return uri;
                                            }
                                        }
                                    }
                                }

                            }
                        }

                    }
                }
                // Reached when no distribution point holds a URI of the wanted scheme.
                return null;
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Cades Signature class constructor
        /// </summary>
        public CadesSignature(string librarySerialNumberLicense)
        {
            try
            {
                // Any licensing failure is rethrown as an ArgumentException carrying only the
                // original message, and the object is never built.
                Licensing.CheckLicense(librarySerialNumberLicense);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Licensing error: " + ex.Message);
            }
            // Creating TimestampSettings here lets ApplyDigitalSignature read ServerUrl without a
            // null check.
            TimeStamping = new TimestampSettings();
            this.HashAlgorithm = HashAlgorithm.SHA256;
            this.SignatureStandard = CadesSignatureStandard.CadesBes;
            this.IsDetachedSignature = false;
            CRLRevocationInfo = new List<byte[]>();
            OCSPRevocationInfo = new List<byte[]>();
            crlIsDownloaded = false;
            IncludeOCSPRevocationInfo = true;
            // 20971520 bytes is 20 × 1024 × 1024.
            MaxCrlSize = 20971520;
        }

        /// <summary>
        /// Gets the digital certificate chain for a signing certificate
        /// </summary>
        /// <param name="signingCertificate">Signing certificate</param>
        /// <returns>Certificate chain</returns>
        private X509Chain GetCertificateChain(X509Certificate2 signingCertificate)
        {
            try
            {
                X509Chain chain = new X509Chain();
                // Revocation is not checked, so building the chain needs no network access for
                // status, and revoked certificates still appear in it.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // The Boolean result of Build is ignored, so a chain that does not validate is
                // still returned with whatever elements were found. Only an exception produces
                // null.
                chain.Build(signingCertificate);
                return chain;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Generates a CAdES-BES compliant digital signature using "System.Security.Cryptography.Pkcs.SignedCms" class
        /// </summary>
        /// <param name="msg">Data on which to apply digital signature</param>
        /// <param name="signerCert">Digital signature token certificate</param>
        /// <returns>CAdES-BES compliant digital signature</returns>
        private byte[] CmsNetSignature(byte[] msg, X509Certificate2 signerCert)
        {
            try
            {
                // Create the signed CMS object
                var contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(msg);
                // The detached flag decides whether msg is embedded in the encoded result.
                SignedCms signedCms = new SignedCms(contentInfo, this.IsDetachedSignature);
                CmsSigner signer = new CmsSigner(signerCert);
                // EndCertOnly applies only when no chain could be built.
                signer.IncludeOption = X509IncludeOption.EndCertOnly; // this way only the signing cert will be included in the package)

                // When a chain exists, the whole chain, signer included, is added by hand and
                // IncludeOption is set to None so certificates are not added twice.
                X509Chain chain = GetCertificateChain(signerCert);
                if (chain != null)
                {
                    // None stops SignedCms from adding its own copy, because the loop below
                    // already adds each element.
                    signer.IncludeOption = X509IncludeOption.None;
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        signer.Certificates.Add(element.Certificate);
                    }
                }
                try
                {
                    try
                    {
                        // If msg is already a CMS message, decoding it makes ComputeSignature add
                        // a further signer to that message. Otherwise both decode attempts fail
                        // silently and msg stays plain content.
                        signedCms.Decode(msg);
                    }
                    catch
                    {
                        byte[] data = Convert.FromBase64String(Convert.ToBase64String(msg));
                        signedCms.Decode(data);
                    }
                }
                catch { }

                // The signing time is the local DateTime.Now of this machine.
                signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));

                // Each test is independent. A HashAlgorithm not listed leaves the CmsSigner
                // default digest in place.
                if (this.HashAlgorithm == MiroDor.HashAlgorithm.SHA1)
                    signer.DigestAlgorithm = new System.Security.Cryptography.Oid(_SHA1_);
                if (this.HashAlgorithm == MiroDor.HashAlgorithm.SHA256)
                    signer.DigestAlgorithm = new System.Security.Cryptography.Oid(_SHA256_);
                if (this.HashAlgorithm == MiroDor.HashAlgorithm.SHA384)
                    signer.DigestAlgorithm = new System.Security.Cryptography.Oid(_SHA384_);
                if (this.HashAlgorithm == MiroDor.HashAlgorithm.SHA512)
                    signer.DigestAlgorithm = new System.Security.Cryptography.Oid(_SHA512_);

                // Sign the document
                signedCms.ComputeSignature(signer, false);

                // Encode the CMS (include the Certificate, etc.)
                return signedCms.Encode();
            }
            catch (Exception ex)
            {
                // Every failure is reduced to a CryptographicException with only the message, so
                // SignMsg can try its fallback.
                throw new CryptographicException(ex.Message);
            }
        }

        /// <summary>
        /// Generates CAdES-BES compliant digital signature.
        /// </summary>
        /// <param name="msg">Datafile array</param>
        /// <param name="signerCert">Digital signature token certificate</param>
        /// <returns>Digital signature</returns>
        private byte[] CadesBouncyCastleSignature(byte[] msg, X509Certificate2 signerCert)
        {
            try
            {
                var parser = new X509CertificateParser();
                X509Chain chain = GetCertificateChain(signerCert);
                // Holds BouncyCastle copies of the chain, or of the signer alone when there is no
                // chain, to be embedded as the certificate set.
                IList collectionList = new ArrayList();
                if (chain != null)
                {
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        collectionList.Add(parser.ReadCertificate(element.Certificate.RawData));
                    }
                }
                else
                {
                    collectionList.Add(parser.ReadCertificate(signerCert.RawData));
                }
                // "Certificate/Collection" is the store type name that X509StoreFactory expects
                // for an in-memory collection.
                IX509Store x509Certs = X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(collectionList));

                CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
                // A null policy, the state until SetSignaturePolicyInformation is called, adds no
                // policy.
                generator.SignaturePolicy = signaturePolicy;
                generator.AddCertificates(x509Certs);

                // SHA-1 is the starting value, so a HashAlgorithm not listed below signs with
                // SHA-1.
                Oid hashOID = new System.Security.Cryptography.Oid(_SHA1_);
                if (this.HashAlgorithm == MiroDor.HashAlgorithm.SHA1)
                    hashOID = new System.Security.Cryptography.Oid(_SHA1_);
                if (this.HashAlgorithm == MiroDor.HashAlgorithm.SHA256)
                    hashOID = new System.Security.Cryptography.Oid(_SHA256_);
                if (this.HashAlgorithm == MiroDor.HashAlgorithm.SHA384)
                    hashOID = new System.Security.Cryptography.Oid(_SHA384_);
                if (this.HashAlgorithm == MiroDor.HashAlgorithm.SHA512)
                    hashOID = new System.Security.Cryptography.Oid(_SHA512_);
                try
                {
                    // This constructor throws when msg is not CMS signed data. Because it runs
                    // before AddSigner, the catch branch then adds the signer only once.
                    CmsSignedData signedData = new CmsSignedData(msg);
                    // The signer is added before the existing signers and certificates are copied
                    // in, so a CMS input becomes a co-signed message.
                    generator.AddSigner(signerCert, parser.ReadCertificate(signerCert.RawData), hashOID.Value, null, null);
                    IX509Store certStore = signedData.GetCertificates("Collection");
                    SignerInformationStore signerStore = signedData.GetSignerInfos();
                    generator.AddCertificates(certStore);
                    generator.AddSigners(signerStore);
                    // A CMS input's own signed content is re-signed rather than the CMS bytes
                    // themselves.
                    CmsProcessable content = signedData.SignedContent;

                    // The zero enum value passes false as the second Generate argument, and every
                    // other case passes true. Other standards with a timestamp server stay plain
                    // here, because SignMsgTSA later adds the timestamp and then the ETS
                    // attributes. Without a server, the ETS attributes are added at once.
                    if (SignatureStandard == default(CadesSignatureStandard))
                        return generator.Generate(signerCert, false, false, _PKCS7_DATA_, content, !this.IsDetachedSignature, null, null).GetEncoded();
                    else if (SignatureStandard == CadesSignatureStandard.CadesBes)
                        return generator.Generate(signerCert, true, false, _PKCS7_DATA_, content, !this.IsDetachedSignature, null, null).GetEncoded();
                    else if (this.TimeStamping.ServerUrl != null)
                        return generator.Generate(signerCert, true, false, _PKCS7_DATA_, content, !this.IsDetachedSignature, null, null).GetEncoded();
                    else
                        return AddIdAaEtsAttributes(generator.Generate(signerCert, true, false, _PKCS7_DATA_, content, !this.IsDetachedSignature, null, null).GetEncoded(), signerCert);

                }
                catch
                {
                    // Any failure in the try branch, including inside Generate, ends here, and msg
                    // is signed again as raw content with the same four-way choice.
                    generator.AddSigner(signerCert, parser.ReadCertificate(signerCert.RawData), hashOID.Value, null, null);

                    if (SignatureStandard == default(CadesSignatureStandard))
                        return generator.Generate(signerCert, false, false, _PKCS7_DATA_, new CmsProcessableByteArray(msg), !this.IsDetachedSignature, null, null).GetEncoded();
                    else if (SignatureStandard == CadesSignatureStandard.CadesBes)
                        return generator.Generate(signerCert, true, false, _PKCS7_DATA_, new CmsProcessableByteArray(msg), !this.IsDetachedSignature, null, null).GetEncoded();
                    else if (this.TimeStamping.ServerUrl != null)
                        return generator.Generate(signerCert, true, false, _PKCS7_DATA_, new CmsProcessableByteArray(msg), !this.IsDetachedSignature, null, null).GetEncoded();
                    else
                        return AddIdAaEtsAttributes(generator.Generate(signerCert, true, false, _PKCS7_DATA_, new CmsProcessableByteArray(msg), !this.IsDetachedSignature, null, null).GetEncoded(), signerCert);
                }
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.Message);
            }
        }

        /// <summary>
        /// Signs the MSG.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="signerCert">The signer cert.</param>
        /// <returns></returns>
        private byte[] SignMsg(byte[] msg, X509Certificate2 signerCert)
        {
            try
            {
                // Runs before the token logon, on every signature.
                Licensing.ShowDemoMessage();
                // Logs on with DigitalSignatureCertificate, not signerCert. Both public entry
                // points pass the same object.
                MiroDor.Certificates.DigitalCertificate.LogOnEToken(this.DigitalSignatureCertificate);
                // Only the enum's zero value uses the .NET SignedCms path first. Every other
                // standard goes straight to BouncyCastle.
                if (this.SignatureStandard != default(CadesSignatureStandard))
                {
                    try
                    {
                        return CadesBouncyCastleSignature(msg, signerCert);
                    }
                    catch (Exception ex)
                    {
                        throw new CryptographicException(ex.Message);
                    }
                }
                else
                {
                    try
                    {
                        // If SignedCms fails, BouncyCastle is tried. When both fail, the combined
                        // message holds both errors, separated by a colon.
                        return CmsNetSignature(msg, signerCert);
                    }
                    catch (Exception ex)
                    {
                        // This fallback runs with the same zero-value standard, so
                        // CadesBouncyCastleSignature takes its false branch.
                        try
                        {
                            return CadesBouncyCastleSignature(msg, signerCert);
                        }
                        catch (Exception fallbackException)
                        {
                            throw new CryptographicException(ex.Message + ":" + fallbackException.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.Message);
            }
        }

        /// <summary>
        /// Signs the MSG TSA.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="signerCert">The signer cert.</param>
        /// <returns>Digital signature with timestamp</returns>
        private byte[] SignMsgTSA(byte[] msg, X509Certificate2 signerCert)
        {
            try
            {
                // The base signature is built first. The timestamp covers the signature value of
                // that signer only.
                byte[] signedData = SignMsg(msg, signerCert);

                CmsSignedData signedMessage = new CmsSignedData(signedData);
                SignerInformationStore signerInformationStore = signedMessage.GetSignerInfos();

                byte[] encryptedHash = null;
                SignerInformation signer = null;

                var parser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate cert = parser.ReadCertificate(signerCert.RawData);

                IList others = new ArrayList();
                // Signers are matched by serial number alone, compared as decimal strings. If
                // several signers match, the last one wins, and the rest go to others.
                foreach (SignerInformation candidate in signerInformationStore.GetSigners())
                {
                    if (candidate.SignerID.SerialNumber.ToString() == cert.SerialNumber.ToString())
                    {
                        signer = candidate;
                    }
                    else
                    {
                        others.Add(candidate);
                    }
                }

                // If no signer matched the certificate serial, signer is null and this line throws
                // a NullReferenceException out of the method.
                encryptedHash = signer.GetSignature();

                // The signature value is hashed with the timestamp algorithm, the hash is sent to
                // the TSA, and the returned token bytes are read back as ASN.1.
                Asn1InputStream tempstream = new Asn1InputStream(new System.IO.MemoryStream(GetTimestampToken(ComputeHash(encryptedHash, TimeStamping.HashAlgorithm))));
                Asn1EncodableVector unsignedAttributes = new Asn1EncodableVector();
                Asn1EncodableVector timestampAttribute = new Asn1EncodableVector();
                // Each attribute is a SEQUENCE made of the type OID followed by a SET of values.
                // Here the set holds the single timestamp token.
                timestampAttribute.Add(new DerObjectIdentifier(_ID_TIME_STAMP_TOKEN_));   // id-aa-signatureTimeStampToken

                Asn1Sequence seq = (Asn1Sequence)tempstream.ReadObject();
                // GetTimestampToken returns an encoded ContentInfo, which is a SEQUENCE, so the
                // cast holds for a well-formed token.
                timestampAttribute.Add(new DerSet(seq));

                unsignedAttributes.Add(new DerSequence(timestampAttribute));
                // The new table holds only this attribute, so any unsigned attributes the signer
                // already had are replaced, not merged.
                AttributeTable unsignedAttr = new AttributeTable(unsignedAttributes);
                signer = SignerInformation.ReplaceUnsignedAttributes(signer, unsignedAttr);
                // The updated signer is appended after the others, so it ends up last in the
                // signer set.
                others.Add(signer);
                signedMessage = CmsSignedData.ReplaceSigners(signedMessage, new SignerInformationStore(others));


                //We get the updated cms bits with the time stamp embedded within the
                signedData = signedMessage.GetEncoded();

                //Return the updated CMS SignedData object complete with the RFC3161 Time Stamp
                if (SignatureStandard == CadesSignatureStandard.CadesC || SignatureStandard == CadesSignatureStandard.CadesXL || SignatureStandard == CadesSignatureStandard.CadesLT || SignatureStandard == CadesSignatureStandard.CadesA)
                    return AddIdAaEtsAttributes(signedData, signerCert);
                // For BES and other standards, the output is just the base signature plus the
                // signature timestamp.
                return signedData;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Appends ETSI defined attributes to CAdES-BES signatures.
        /// </summary>
        /// <param name="signedMessage">Signed CMS message</param>
        /// <param name="signerCert">The signer cert.</param>
        /// <returns>CAdES-C/XL/LT/A compliant digital signature</returns>
        private byte[] AddIdAaEtsAttributes(byte[] signedMessage, X509Certificate2 signerCert)
        {
            try
            {
                // Reparses the message so its signer can be swapped for one with extra unsigned
                // attributes. The original SignedData is also kept for the archive hash below.
                CmsSignedData cmsSignedData = new CmsSignedData(signedMessage);
                SignerInformationStore signerInformationStore = cmsSignedData.GetSignerInfos();

                SignerInformation signer = null;

                X509CertificateParser parser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate cert = parser.ReadCertificate(signerCert.RawData);

                IList others = new ArrayList();
                // Same serial-only match as SignMsgTSA. If nothing matches, signer stays null, and
                // reading UnsignedAttributes throws out of the method.
                foreach (SignerInformation candidate in signerInformationStore.GetSigners())
                {
                    if (candidate.SignerID.SerialNumber.ToString() == cert.SerialNumber.ToString())
                    {
                        signer = candidate;
                    }
                    else
                    {
                        others.Add(candidate);
                    }
                }


                // Attributes are kept by type OID in a Hashtable, so at most one attribute of each
                // type is held. Hashtable.Add throws on a duplicate type, and the surrounding
                // empty catch then drops that whole section.
                Hashtable unsignedAttributes = null;

                if (signer.UnsignedAttributes != null)
                {
                    unsignedAttributes = signer.UnsignedAttributes.ToHashtable();
                }
                else
                {
                    unsignedAttributes = new Hashtable();
                }
                // The chain is built again here, rather than shared with
                // DownloadChainRevocationInfo.
                X509Chain chain = GetCertificateChain(signerCert);

                // For these standards, revocation data is fetched or reused before the reference
                // and value sections below read the cached lists.
                if (SignatureStandard == CadesSignatureStandard.CadesC ||
                    SignatureStandard == CadesSignatureStandard.CadesXL ||
                    SignatureStandard == CadesSignatureStandard.CadesLT ||
                    SignatureStandard == CadesSignatureStandard.CadesA
                    )
                {
                    DownloadChainRevocationInfo(signerCert);
                }

                #region For CAdES-C, CAdES-XL and CAdES-A add CompleteCertificateRefs tag
                // Complete references go into C, XL and A, but not LT, which gets only the value
                // attributes further down.
                if (SignatureStandard == CadesSignatureStandard.CadesC || SignatureStandard == CadesSignatureStandard.CadesXL || SignatureStandard == CadesSignatureStandard.CadesA)
                {
                    #region CompleteCertificateRefs
                    try
                    {
                        List<OtherCertID> otherCertID = new List<OtherCertID>();
                        // Without a chain, the signer itself is referenced. With a chain, every
                        // element except the signer is referenced.
                        if (chain == null)
                        {
                            // The hash algorithm here is always SHA-256, whatever HashAlgorithm is
                            // set, so it is named: a bare hash value means SHA-1.
                            OtherHash otherHash = new OtherHash(new OtherHashAlgAndValue(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(NistObjectIdentifiers.IdSha256),
                                new DerOctetString(DigestUtilities.CalculateDigest(DigestUtilities.GetAlgorithmName(NistObjectIdentifiers.IdSha256), cert.GetEncoded()))));
                            IssuerSerial issuerSerial = new IssuerSerial(new GeneralNames(new GeneralName(cert.IssuerDN)), new DerInteger(cert.SerialNumber));
                            OtherCertID certID = new OtherCertID(otherHash, issuerSerial);
                            otherCertID.Add(certID);
                        }
                        else
                        {
                            List<X509Certificate2> certificatesInChain = new List<X509Certificate2>();
                            foreach (X509ChainElement element in chain.ChainElements)
                            {
                                certificatesInChain.Add(element.Certificate);
                            }
                            // Remove relies on X509Certificate2 equality, which compares issuer
                            // and serial number, and it removes only the first match.
                            certificatesInChain.Remove(signerCert);
                            foreach (X509Certificate2 chainCertificate in certificatesInChain)
                            {
                                Org.BouncyCastle.X509.X509Certificate bcChainCertificate = parser.ReadCertificate(chainCertificate.RawData);
                                OtherHash otherHash = new OtherHash(new OtherHashAlgAndValue(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(NistObjectIdentifiers.IdSha256),
                                    new DerOctetString(DigestUtilities.CalculateDigest(DigestUtilities.GetAlgorithmName(NistObjectIdentifiers.IdSha256), bcChainCertificate.GetEncoded()))));
                                IssuerSerial issuerSerial = new IssuerSerial(new GeneralNames(new GeneralName(bcChainCertificate.IssuerDN)), new DerInteger(bcChainCertificate.SerialNumber));
                                OtherCertID certID = new OtherCertID(otherHash, issuerSerial);
                                otherCertID.Add(certID);
                            }
                        }
                        // If any certificate failed to parse or hash, the empty catch leaves this
                        // attribute out entirely.
                        var attrCertificateRefs = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAAEtsCertificateRefs, new DerSet(new CompleteCertificateRefs(otherCertID.ToArray()).ToAsn1Object()));
                        unsignedAttributes.Add(attrCertificateRefs.AttrType, attrCertificateRefs);
                    }
                    catch
                    {

                    }
                    #endregion

                    #region Complete revocation references
                    try
                    {
                        // Only CRLs are referenced. Each CrlOcspRef passes null for the OCSP part,
                        // so the OCSP responses appear only among the revocation values.
                        if (CRLRevocationInfo != null)
                        {
                            List<CrlOcspRef> crlOcspRefs = new List<CrlOcspRef>();
                            foreach (byte[] item in CRLRevocationInfo)
                            {
                                // Each CRL is identified by its issuer and thisUpdate, and hashed
                                // with SHA-256 over its raw bytes. One malformed CRL makes this
                                // whole attribute be left out.
                                X509Crl x509Crl = new X509Crl(CertificateList.GetInstance(Asn1Object.FromByteArray(item)));
                                CrlIdentifier crlIdentifier = new CrlIdentifier(x509Crl.IssuerDN, x509Crl.ThisUpdate);
                                byte[] hash = DigestUtilities.CalculateDigest(DigestUtilities.GetAlgorithmName(NistObjectIdentifiers.IdSha256), item);
                                CrlListID crlListID = new CrlListID(new List<CrlValidatedID>() { new CrlValidatedID(new OtherHash(new OtherHashAlgAndValue(
                                    new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), new DerOctetString(hash))), crlIdentifier) });
                                // One CrlOcspRef is made per CRL, each holding a single
                                // CrlValidatedID.
                                crlOcspRefs.Add(new CrlOcspRef(crlListID, null, null));
                            }
                            var attrRevocationRefs = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAAEtsRevocationRefs, new DerSet(new CompleteRevocationRefs(crlOcspRefs.ToArray()).ToAsn1Object()));
                            unsignedAttributes.Add(attrRevocationRefs.AttrType, attrRevocationRefs);
                        }

                    }
                    catch
                    {

                    }
                    #endregion

                }
                #endregion

                #region Attribute Certificate Values and Revocation values
                // XL, LT and A carry the full certificate and revocation values, so a verifier
                // needs no network access.
                if (SignatureStandard == CadesSignatureStandard.CadesXL || SignatureStandard == CadesSignatureStandard.CadesLT || SignatureStandard == CadesSignatureStandard.CadesA)
                {
                    #region Certificate values
                    try
                    {
                        List<X509CertificateStructure> certStructs = new List<X509CertificateStructure>();
                        // The same signer-only versus chain-minus-signer rule as the references
                        // above, so each referenced certificate's value sits alongside it.
                        if (chain == null)
                        {
                            certStructs.Add(cert.CertificateStructure);
                        }
                        else
                        {
                            List<X509Certificate2> certificatesInChain = new List<X509Certificate2>();
                            foreach (X509ChainElement element in chain.ChainElements)
                            {
                                certificatesInChain.Add(element.Certificate);
                            }
                            // The signer is left out here because the signed data already carries
                            // it in its certificate set.
                            certificatesInChain.Remove(signerCert);
                            foreach (X509Certificate2 chainCertificate in certificatesInChain)
                            {
                                Org.BouncyCastle.X509.X509Certificate bcChainCertificate = parser.ReadCertificate(chainCertificate.RawData);
                                certStructs.Add(bcChainCertificate.CertificateStructure);
                            }
                        }
                        var attrCertValues = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAAEtsCertValues, new DerSet(new CertificateValues(certStructs.ToArray()).ToAsn1Object()));
                        unsignedAttributes.Add(attrCertValues.AttrType, attrCertValues);
                    }
                    catch
                    {

                    }
                    #endregion

                    #region Revocation values
                    try
                    {
                        List<CertificateList> crls = new List<CertificateList>();
                        List<BasicOcspResponse> ocsps = new List<BasicOcspResponse>();

                        // Unlike the reference section, a CRL or OCSP response that fails to parse
                        // is skipped on its own, and the attribute is still built.
                        foreach (byte[] item in CRLRevocationInfo)
                        {
                            try
                            {
                                X509Crl x509Crl = new X509Crl(CertificateList.GetInstance(Asn1Object.FromByteArray(item)));
                                crls.Add(x509Crl.CertificateList);
                            }
                            catch { }
                        }
                        foreach (byte[] item in OCSPRevocationInfo)
                        {

                            try
                            {
                                ocsps.Add(BasicOcspResponse.GetInstance(
                                    Asn1Object.FromByteArray(item)));
                            }
                            catch { }

                        }

                        // Empty lists become null, so RevocationValues leaves out those optional
                        // fields instead of encoding empty sequences.
                        if (crls.Count == 0)
                            crls = null;
                        if (ocsps.Count == 0)
                            ocsps = null;

                        var otherR = new DerSequence(new Asn1EncodableVector(new Asn1Encodable[] { }));

                        // The otherRevVals field carries the OID given here with an empty SEQUENCE
                        // as its value.
                        var otherrevVals = new OtherRevVals(new DerObjectIdentifier("1.2.840.11111.1.9.16.2.24"), otherR);
                        var revValues = new RevocationValues(crls, ocsps, otherrevVals);
                        var attrRevocationValues = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAAEtsRevocationValues, new DerSet(revValues.ToAsn1Object()));
                        unsignedAttributes.Add(attrRevocationValues.AttrType, attrRevocationValues);


                    }
                    catch
                    {

                    }
                    #endregion
                }
                #endregion

                // The signer gets all attributes gathered so far, including any signature
                // timestamp kept from the Hashtable.
                AttributeTable unsignedAttributesTable = new AttributeTable(unsignedAttributes);
                signer = SignerInformation.ReplaceUnsignedAttributes(signer, unsignedAttributesTable);

                #region Attribute authority certificate references and/or Attribute authority revocation references
                // The timestamp over references is added only for XL and A, and only when a server
                // is configured. Any failure leaves the signature without it.
                if (SignatureStandard == CadesSignatureStandard.CadesXL || SignatureStandard == CadesSignatureStandard.CadesA)
                {
                    if (this.TimeStamping.ServerUrl != null)
                    {
                        try
                        {
                            // The timestamp algorithm's enum name is resolved as an Oid friendly
                            // name and passed to DigestUtilities by its dotted value.
                            IDigest digest = DigestUtilities.GetDigest(new System.Security.Cryptography.Oid(TimeStamping.HashAlgorithm.ToString()).Value);
                            byte[] signature = signer.GetSignature();
                            byte[] signaturetimestamp = null;
                            byte[] certs = null;
                            byte[] revocation = null;

                            // Hashtable order is unpredictable, so the three encodings are first
                            // collected by type and then fed in a fixed order below.
                            foreach (Org.BouncyCastle.Asn1.Cms.Attribute attribute in unsignedAttributes.Values)
                            {
                                if (attribute.AttrType.Equals(PkcsObjectIdentifiers.IdAASignatureTimeStampToken))
                                {
                                    signaturetimestamp = attribute.GetEncoded();
                                }
                                if (attribute.AttrType.Equals(PkcsObjectIdentifiers.IdAAEtsCertificateRefs))
                                {
                                    certs = attribute.GetEncoded();
                                }
                                if (attribute.AttrType.Equals(PkcsObjectIdentifiers.IdAAEtsRevocationRefs))
                                {
                                    revocation = attribute.GetEncoded();
                                }
                            }
                            // The digest covers, in order: the signature value, the signature
                            // timestamp attribute, the certificate references and the revocation
                            // references.
                            digest.BlockUpdate(signature, 0, signature.Length);
                            // Each attribute encoding is fed without its tag and length header.
                            // If the signature timestamp, the certificate references or the
                            // revocation references are missing, the null array throws here, and
                            // the catch below leaves the signature without this timestamp.
                            foreach (byte[] encoding in new[] { signaturetimestamp, certs, revocation })
                                digest.BlockUpdate(encoding, GetAsn1HeaderLength(encoding), encoding.Length - GetAsn1HeaderLength(encoding));

                            // The finished digest goes to the TSA, and the token becomes the value
                            // of the new attribute.
                            Asn1InputStream tempstream = new Asn1InputStream(new System.IO.MemoryStream(GetTimestampToken(DigestUtilities.DoFinal(digest))));

                            Asn1Sequence seq = (Asn1Sequence)tempstream.ReadObject();

                            // Add would throw if this attribute type were already in the table,
                            // and the catch would then leave the signature unchanged.
                            var attrTimestamp = new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAAEtsEscTimeStamp, new DerSet(seq));
                            unsignedAttributes.Add(attrTimestamp.AttrType, attrTimestamp);
                            AttributeTable newUnsignedAttributes = new AttributeTable(unsignedAttributes);


                            signer = SignerInformation.ReplaceUnsignedAttributes(signer, newUnsignedAttributes);


                        }
                        catch
                        {

                        }
                    }
                }
                #endregion

                #region Document security time stamp


                // This section has no catch of its own, and it calls the timestamp server without
                // checking ServerUrl, so any failure here fails the whole call.
                if (SignatureStandard == CadesSignatureStandard.CadesA)
                {
                    //DocumentSecurityTimeStamp
                    //Either an ATSHashIndex attribute or an ArchiveTimeStampSequence attribute shall be an unsigned attribute.  
                    //Attribute ats-hash-index appears in first generation time-stamps.
                    //Attribute ArchiveTimeStampSequence appears in the second and further generation time-stamps.
                    //https://www.etsi.org/deliver/etsi_ts/101900_101999/101903/01.03.02_60/ts_101903v010302p.pdf
                    //See Page 98 for more details
                    //We have created archiveTimeStampSequence with the structore like a timestamp
                    AttributeTable unsignedAttributesAdES = new AttributeTable(unsignedAttributes);
                    SignerInformation updatedSigner = SignerInformation.ReplaceUnsignedAttributes(signer, unsignedAttributesAdES);

                    // The archive hash uses the timestamp algorithm, as the other timestamps do.
                    IDigest dig = DigestUtilities.GetDigest(new System.Security.Cryptography.Oid(TimeStamping.HashAlgorithm.ToString()).Value);
                    // The SignedData is taken from the message as it was passed in, so its
                    // certificates and CRLs are the original ones.
                    Org.BouncyCastle.Asn1.Cms.SignedData signedData = Org.BouncyCastle.Asn1.Cms.SignedData.GetInstance(cmsSignedData.ContentInfo.Content);
                    byte[] buffer;
                    using (MemoryStream tempStream = new MemoryStream())
                    {
                        // The hash input is: the encapsulated content info, then the certificates
                        // as [0] and the CRLs as [1] when present, then the signer info contents
                        // without their SEQUENCE header.
                        WriteDer(tempStream, signedData.EncapContentInfo);
                        // Tag 0 is used for certificates and tag 1 for CRLs, matching their tags
                        // in SignedData.
                        WriteTaggedSetIfNotNull(tempStream, 0, signedData.Certificates);
                        WriteTaggedSetIfNotNull(tempStream, 1, signedData.CRLs);
                        // This signer info already holds every unsigned attribute added above,
                        // including the timestamp over references if one was added.
                        byte[] signerInfoDer = updatedSigner.ToSignerInfo().GetDerEncoded();
                        int headerLength = GetAsn1HeaderLength(signerInfoDer);
                        tempStream.Write(signerInfoDer, headerLength, signerInfoDer.Length - headerLength);
                        buffer = tempStream.ToArray();
                    }

                    dig.BlockUpdate(buffer, 0, buffer.Length);
                    byte[] archiveHash = DigestUtilities.DoFinal(dig);

                    Asn1Object archiveTimestampToken = Asn1Object.FromByteArray(GetTimestampToken(archiveHash));

                    var attrArchiveTimestamp = new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier("1.2.840.113549.1.9.16.2.48"), new DerSet(archiveTimestampToken));
                    // The indexer overwrites an existing entry of this type instead of throwing as
                    // Add would.
                    unsignedAttributes[attrArchiveTimestamp.AttrType] = attrArchiveTimestamp;
                    AttributeTable newUnsignedAttributes = new AttributeTable(unsignedAttributes);

                    // The new attributes are applied to signer, not to the intermediate
                    // updatedSigner. The result is the same, because the table holds every
                    // attribute.
                    updatedSigner = SignerInformation.ReplaceUnsignedAttributes(signer, newUnsignedAttributes);
                    signer = updatedSigner;
                }
                #endregion




                // As in SignMsgTSA, the rebuilt signer is appended after the other signers.
                others.Add(signer);

                // Only the signer set is replaced. Content and certificates stay as parsed from
                // signedMessage.
                cmsSignedData = CmsSignedData.ReplaceSigners(cmsSignedData, new SignerInformationStore(others));

                //get the encoded byte[] of the the signed cms
                signedMessage = cmsSignedData.GetEncoded();

                return signedMessage;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A null object writes nothing, so optional parts of SignedData are simply left out of the
        /// hash input.
        /// </summary>
        private static void WriteDer(Stream stream, Asn1Encodable obj)
        {
            if (obj == null)
                return;

            byte[] der = obj.ToAsn1Object().GetDerEncoded();
            stream.Write(der, 0, der.Length);
        }

        /// <summary>
        /// An absent set writes nothing. Otherwise it is written with a context tag of tagNo.
        /// </summary>
        private static void WriteTaggedSetIfNotNull(Stream stream, int tagNo, Asn1Set set)
        {
            if (set == null)
                return;

            // Passing false gives implicit tagging, so the tag replaces the SET tag instead of
            // wrapping it.
            DerTaggedObject tagged = new DerTaggedObject(false, tagNo, set);
            WriteDer(stream, tagged);
        }

        /// <summary>
        /// Returns the byte count of the tag and length prefix. For 30 45 … it returns 2, and for
        /// 30 82 01 F4 … it reads 0x82 as two length bytes and returns 4.
        /// </summary>
        private static int GetAsn1HeaderLength(byte[] der)
        {
            if (der == null || der.Length < 2)
                throw new ArgumentException("Invalid DER encoding.", "der");

            // Reads der[1] as the first length byte, so it assumes a one-byte tag.
            int lengthByte = der[1] & 0xFF;

            // short form length
            if ((lengthByte & 0x80) == 0)           // Length <= 0x7F
                return 2;

            // long form length
            int lengthBytesCount = lengthByte & 0x7F;   // Get number of bytes
            // Indefinite length (0x80) gives a count of zero and throws, as does a length that
            // runs past the array.
            if (lengthBytesCount <= 0 || lengthBytesCount + 2 > der.Length)
                throw new ArgumentException("Invalid DER length.");

            return 2 + lengthBytesCount;
        }

        /// <summary>
        /// Computes the hash.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="hashAlgorithm">The hash algorithm.</param>
        /// <returns></returns>
        private byte[] ComputeHash(byte[] msg, MiroDor.HashAlgorithm hashAlgorithm)
        {
            try
            {
                System.Security.Cryptography.HashAlgorithm hashAlg = null;
                // Only the four listed values get an algorithm. Any other value leaves hashAlg
                // null, and ComputeHash throws a NullReferenceException.
                if (hashAlgorithm == MiroDor.HashAlgorithm.SHA1)
                    hashAlg = new SHA1CryptoServiceProvider();
                if (hashAlgorithm == MiroDor.HashAlgorithm.SHA256)
                    hashAlg = new SHA256Managed();
                if (hashAlgorithm == MiroDor.HashAlgorithm.SHA384)
                    hashAlg = new SHA384Managed();
                if (hashAlgorithm == MiroDor.HashAlgorithm.SHA512)
                    hashAlg = new SHA512Managed();
                // The hash instance is not disposed after use.
                return hashAlg.ComputeHash(msg);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the timestamp token.
        /// </summary>
        /// <param name="imprint">The imprint.</param>
        private byte[] GetTimestampToken(byte[] imprint)
        {
            try
            

            {
                // As elsewhere, the enum name is turned into an OID through the Oid friendly-name
                // lookup.
                string oid = new System.Security.Cryptography.Oid(TimeStamping.HashAlgorithm.ToString()).Value;
                TimeStampRequestGenerator timestampRequestGenerator = new TimeStampRequestGenerator();
                // Asks the TSA to include its certificate in the token.
                timestampRequestGenerator.SetCertReq(true);
                if (TimeStamping.PolicyOid != null)
                    timestampRequestGenerator.SetReqPolicy(TimeStamping.PolicyOid.Value.ToString());

                TimeStampRequest timestampRequest = null;
                if (TimeStamping.UseNonce)
                {
                    // A random 64-bit nonce is generated for each request, and Validate below
                    // compares it with the response.
                    Org.BouncyCastle.Math.BigInteger nonce = new Org.BouncyCastle.Math.BigInteger(64, new SecureRandom());
                    timestampRequest = timestampRequestGenerator.Generate(oid, imprint, nonce);
                }
                else
                {
                    timestampRequest = timestampRequestGenerator.Generate(oid, imprint);
                }

                byte[] timestampRequestbytes = timestampRequest.GetEncoded();

                // The network call is delegated to TimestampSettings. Its raw response bytes are
                // parsed as an RFC 3161 response.
                TimeStampResponse timestampResponse = new TimeStampResponse(TimeStamping.GetTSAResponse(timestampRequestbytes));
                // Validate checks the response against this request (imprint, nonce, certificate
                // request) and throws when they do not match.
                timestampResponse.Validate(timestampRequest);
                // A failure is reported only when both fail info is present and the status is
                // non-zero. A response without a token is caught by the next check.
                if (timestampResponse.GetFailInfo() != null && timestampResponse.Status != 0)
                    throw new WebException(CustomExceptions.InvalidTimeStampingResponse + "Status: " + timestampResponse.Status.ToString() + "; Status information : " + timestampResponse.GetStatusString());
                TimeStampToken timeStampToken = timestampResponse.TimeStampToken;
                if (timeStampToken == null)
                    throw new WebException(CustomExceptions.InvalidTimeStampingResponse);

                // Returns the encoded token ContentInfo, which every caller reads back as an ASN.1
                // SEQUENCE.
                return timeStampToken.GetEncoded();
            }
            catch
            {
                throw;
            }
        }

        #endregion
    }
    #endregion
}
