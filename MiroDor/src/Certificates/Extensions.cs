/*
 * Gathers the X.509 extension settings for a certificate being generated: key usage bits, extended
 * key usages, CRL, OCSP and CA-issuers URLs, certificate policies and ETSI qualified statements.
 * The public Add methods check their input as it arrives (URLs through
 * X509CertificateGenerator.CreateUriName, OIDs through DerObjectIdentifier, notice length) and
 * store raw strings or ready-built BouncyCastle ASN.1 objects, which internal properties expose.
 * QualifiedCertificateStatements hangs off Extensions and turns its settings into one qcStatements
 * sequence in ToAsn1. That method validates the retention period and the enum values only when it
 * runs, so bad values fail there, not when they are set.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X509.Qualified;

namespace MiroDor.Certificates
{
    public class Extensions
    {
        /// <summary>
        /// Compared with string.Length before any trimming, so the limit counts UTF-16 characters
        /// of the text as given.
        /// </summary>
        private const int MaxUserNoticeLength = 200; // RFC 5280 - DisplayText is restricted to 200 characters

        /// <summary>
        /// Duplicates are not filtered, so adding the same usage twice stores it twice.
        /// </summary>
        private readonly List<DerObjectIdentifier> _enhancedKeyUsages = new List<DerObjectIdentifier>();
        /// <summary>
        /// URLs are stored trimmed and in the order added. Duplicates are kept.
        /// </summary>
        private readonly List<string> _crlDistributionPoints = new List<string>();
        private readonly List<string> _ocspUrls = new List<string>();
        private readonly List<string> _caIssuersUrls = new List<string>();
        /// <summary>
        /// Each entry is a complete PolicyInformation that already holds its qualifiers.
        /// </summary>
        private readonly List<PolicyInformation> _certificatePolicies = new List<PolicyInformation>();
        
        public Extensions()
        {
            this.KeyUsageIsCritical = false;
            this.EnhancedKeyUsageIsCritical = false;
            // The default -1 lies below any valid path length, which is zero or greater.
            this.PathLengthConstraint = -1;

            // Always an instance by default, but the public setter also accepts null.
            this.QcStatements = new QualifiedCertificateStatements();
        }
        
        public bool KeyUsageIsCritical { get; set; }
        
        public bool EnhancedKeyUsageIsCritical { get; set; }
        
        public int PathLengthConstraint { get; set; }

        public QualifiedCertificateStatements QcStatements { get; set; }
        
        /// <summary>
        /// A bit mask that starts at 0 and changes only through AddKeyUsage, which can add bits but
        /// never remove them.
        /// </summary>
        internal int KeyUsages { get; private set; }

        /// <summary>
        /// Returns the live list rather than a copy, so code inside the assembly can change the
        /// collected values.
        /// </summary>
        internal List<DerObjectIdentifier> EnhancedKeyUsages { get { return this._enhancedKeyUsages; } }

        internal List<string> CrlDistributionPoints { get { return this._crlDistributionPoints; } }

        internal List<string> OcspUrls { get { return this._ocspUrls; } }

        internal List<string> CaIssuersUrls { get { return this._caIssuersUrls; } }

        internal List<PolicyInformation> CertificatePolicies { get { return this._certificatePolicies; } }

        public void AddKeyUsage(CertificateKeyUsage keyUsage)
        {
            // OR-ing merges flags: adding usage A and then B keeps both bits, and repeating A
            // leaves the mask unchanged.
            this.KeyUsages = this.KeyUsages | (int)keyUsage;
        }

        public void AddEnhancedKeyUsage(CertificateEnhancedKeyUsage enhancedKeyUsage)
        {
            // An unsupported value throws in GetKeyPurpose before the list is touched.
            DerObjectIdentifier keyPurpose = GetKeyPurpose(enhancedKeyUsage);
            this._enhancedKeyUsages.Add(keyPurpose);
        }

        public void AddEnhancedKeyUsage(System.Security.Cryptography.Oid extensionOID)
        {
            // The DerObjectIdentifier constructor rejects a malformed OID string, so nothing is
            // added in that case.
            DerObjectIdentifier keyPurpose = new DerObjectIdentifier(extensionOID.Value);
            this._enhancedKeyUsages.Add (keyPurpose);
        }

        public void AddCrlDistributionPoint(string crlUrl)
        {
            // The result is discarded because the call is made only to validate the URL. The
            // trimmed string is what gets stored.
            X509CertificateGenerator.CreateUriName(crlUrl); // validates the URL
            this._crlDistributionPoints.Add(crlUrl.Trim());
        }

        public void AddOcspUrl(string ocspUrl)
        {
            X509CertificateGenerator.CreateUriName(ocspUrl); // validates the URL
            this._ocspUrls.Add(ocspUrl.Trim());
        }

        public void AddCaIssuersUrl(string caIssuersUrl)
        {
            X509CertificateGenerator.CreateUriName(caIssuersUrl); // validates the URL
            this._caIssuersUrls.Add(caIssuersUrl.Trim());
        }

        public void AddCertificatePolicy(string policyOid)
        {
            // Without qualifiers, the policy is stored as a bare PolicyInformation.
            this.AddCertificatePolicy(policyOid, null, null);
        }

        public void AddCertificatePolicy(string policyOid, string cpsUrl, string userNotice)
        {
            DerObjectIdentifier policyIdentifier;
            try
            {
                // A null or malformed OID makes the constructor throw, and the catch turns that
                // into an ArgumentException that quotes the input.
                policyIdentifier = new DerObjectIdentifier(policyOid == null ? null : policyOid.Trim());
            }
            catch (Exception)
            {
                throw new ArgumentException("Invalid certificate policy OID: " + policyOid);
            }

            Asn1EncodableVector qualifiers = new Asn1EncodableVector();
            // Null and empty strings skip the CPS qualifier, but whitespace-only text still goes
            // to URL validation.
            if (!string.IsNullOrEmpty(cpsUrl))
            {
                X509CertificateGenerator.CreateUriName(cpsUrl); // validates the URL
                qualifiers.Add(new PolicyQualifierInfo(cpsUrl.Trim()));
            }

            if (!string.IsNullOrEmpty(userNotice))
            {
                // Checked on the untrimmed text, and the notice is stored untrimmed.
                if (userNotice.Length > MaxUserNoticeLength)
                    throw new ArgumentException("The User Notice text is limited to 200 characters (RFC 5280).");

                // The UserNotice carries only explicit text and no notice reference.
                qualifiers.Add(new PolicyQualifierInfo(PolicyQualifierID.IdQtUnotice, new UserNotice(null, new DisplayText(userNotice))));
            }

            // With no qualifiers, the optional qualifier sequence is left out rather than encoded
            // empty. When both are given, the CPS qualifier comes before the user notice.
            this._certificatePolicies.Add(qualifiers.Count > 0 ? new PolicyInformation(policyIdentifier, new DerSequence(qualifiers)) : new PolicyInformation(policyIdentifier));
        }

        private static DerObjectIdentifier GetKeyPurpose(CertificateEnhancedKeyUsage enhancedKeyUsage)
        {
            // Usages without a KeyPurposeID constant are built from literal OID strings.
            switch (enhancedKeyUsage)
            {
                case CertificateEnhancedKeyUsage.AnyPurpose: return KeyPurposeID.AnyExtendedKeyUsage;
                case CertificateEnhancedKeyUsage.ClientAuthentication: return KeyPurposeID.IdKPClientAuth;
                case CertificateEnhancedKeyUsage.CodeSigning: return KeyPurposeID.IdKPCodeSigning;
                case CertificateEnhancedKeyUsage.SecureEmail: return KeyPurposeID.IdKPEmailProtection;
                case CertificateEnhancedKeyUsage.IpsecEndSystem: return KeyPurposeID.IdKPIpsecEndSystem;
                case CertificateEnhancedKeyUsage.IpsecTunnel: return KeyPurposeID.IdKPIpsecTunnel;
                case CertificateEnhancedKeyUsage.IpsecUser: return KeyPurposeID.IdKPIpsecUser;
                case CertificateEnhancedKeyUsage.OcspSigning: return KeyPurposeID.IdKPOcspSigning;
                case CertificateEnhancedKeyUsage.ServerAuthentication: return KeyPurposeID.IdKPServerAuth;
                case CertificateEnhancedKeyUsage.SmartcardLogon: return KeyPurposeID.IdKPSmartCardLogon;
                case CertificateEnhancedKeyUsage.TimeStamping: return KeyPurposeID.IdKPTimeStamping;
                case CertificateEnhancedKeyUsage.DocumentSigning: return new DerObjectIdentifier("1.3.6.1.4.1.311.10.3.12");
                case CertificateEnhancedKeyUsage.NetscapeServerGatedCrypto: return new DerObjectIdentifier("2.16.840.1.113730.4.1");
                case CertificateEnhancedKeyUsage.MicrosoftServerGatedCrypto: return new DerObjectIdentifier("1.3.6.1.4.1.311.10.3.3");
                // Any other value, including an undefined number cast to the enum, throws.
                default: throw new ArgumentException("Unsupported enhanced key usage: " + enhancedKeyUsage.ToString());
            }
        }
    }

    /// <summary>
    /// Holds the qcStatements options for a certificate and encodes them on request through ToAsn1.
    /// </summary>
    public class QualifiedCertificateStatements
    {
        private const string QcPdsOid = "0.4.0.1862.1.5";
        private const string QcTypeOid = "0.4.0.1862.1.6";
        private const string SemanticsIdentifierOidPrefix = "0.4.0.194121.1.";

        /// <summary>
        /// Each entry is a SEQUENCE of an IA5String URL and a PrintableString language, as built in
        /// AddPdsLocation.
        /// </summary>
        private readonly List<Asn1Encodable> _pdsLocations = new List<Asn1Encodable>();

        public bool QcCompliance { get; set; }

        public bool QcSscd { get; set; }

        public QualifiedCertificateType QcType { get; set; }

        public int RetentionPeriod { get; set; }

        public QcSemanticsIdentifier SemanticsIdentifier { get; set; }

        /// <summary>Adds a location of a PKI Disclosure Statement (ETSI EN 319 412-5 qcStatements qcPDS). Call several times to add more locations.</summary>
        /// <param name="url">The URL of the PKI disclosure statement.</param>
        /// <param name="language">A two-letter ISO 639-1 language code (for example "en").</param>
        public void AddPdsLocation(string url, string language)
        {
            X509CertificateGenerator.CreateUriName(url); // validates the URL

            string lng = language == null ? null : language.Trim();
            // Only the form is checked (two letters), not whether the code exists in ISO 639-1.
            if (lng == null || lng.Length != 2 || !char.IsLetter(lng[0]) || !char.IsLetter(lng[1]))
                throw new ArgumentException("The PDS language must be a two-letter ISO 639-1 code (e.g. en).");

            // The URL is trimmed and the language is lowercased, so " EN " is stored as "en".
            this._pdsLocations.Add(new DerSequence(new DerIA5String(url.Trim()), new DerPrintableString(lng.ToLowerInvariant())));
        }

        /// <summary>The qcStatements ASN.1 value (null if no statement is set).</summary>
        internal Asn1Encodable ToAsn1()
        {
            // The order of the statements is fixed by the steps below (compliance, retention,
            // SSCD, PDS, type, semantics), whatever order the properties were set in.
            Asn1EncodableVector statements = new Asn1EncodableVector();

            if (this.QcCompliance)
                statements.Add(new QCStatement(EtsiQCObjectIdentifiers.IdEtsiQcsQcCompliance));

            // A negative value is accepted by the setter and rejected only here, when encoding.
            if (this.RetentionPeriod < 0)
                throw new ArgumentException("The retention period cannot be negative.");

            // Zero means no retention statement.
            if (this.RetentionPeriod > 0)
                statements.Add(new QCStatement(EtsiQCObjectIdentifiers.IdEtsiQcsRetentionPeriod, new DerInteger(this.RetentionPeriod)));

            if (this.QcSscd)
                statements.Add(new QCStatement(EtsiQCObjectIdentifiers.IdEtsiQcsQcSscd));

            if (this._pdsLocations.Count > 0)
                statements.Add(new QCStatement(new DerObjectIdentifier(QcPdsOid), new DerSequence(this._pdsLocations.ToArray())));

            if (this.QcType != QualifiedCertificateType.NotSpecified)
            {
                if (!Enum.IsDefined(typeof(QualifiedCertificateType), this.QcType))
                    throw new ArgumentException("Unsupported qualified certificate type: " + this.QcType.ToString());

                // The type OID is QcTypeOid with the enum's integer value appended as another arc.
                // For example, a value of 1 gives "0.4.0.1862.1.6.1".
                DerObjectIdentifier type = new DerObjectIdentifier(QcTypeOid + "." + ((int)this.QcType).ToString());
                statements.Add(new QCStatement(new DerObjectIdentifier(QcTypeOid), new DerSequence(type)));
            }

            if (this.SemanticsIdentifier != QcSemanticsIdentifier.NotSpecified)
            {
                if (!Enum.IsDefined(typeof(QcSemanticsIdentifier), this.SemanticsIdentifier))
                    throw new ArgumentException("Unsupported semantics identifier: " + this.SemanticsIdentifier.ToString());

                // The enum's integer value is appended to the prefix in the same way, so a value
                // of 2 gives "0.4.0.194121.1.2". It is wrapped in a PKIX QCSyntax-v2 statement.
                DerObjectIdentifier semanticsIdentifier = new DerObjectIdentifier(SemanticsIdentifierOidPrefix + ((int)this.SemanticsIdentifier).ToString());
                statements.Add(new QCStatement(Rfc3739QCObjectIdentifiers.IdQcsPkixQCSyntaxV2, new SemanticsInformation(semanticsIdentifier)));
            }

            // Returns null rather than an empty sequence when no statement is set.
            return statements.Count > 0 ? (Asn1Encodable)new DerSequence(statements) : null;
        }
    }
}
