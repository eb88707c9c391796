// The maker's additions to BouncyCastle's CmsSignedDataGenerator that CadesSignature calls. This
// class of the same name in MiroDor.Cades is found first by CadesSignature: it signs with the
// private key of an X509Certificate2 (or through DigitalCertificate.UseExternalSignatureProvider
// when one is set, as for a PKCS#11 token) and adds the CAdES signed attributes
// (signing-certificate-v2 and the signature policy that CadesSignature hands to it).
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MiroDor.Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MiroDor.Cades
{
    public class CmsSignedDataGenerator : Org.BouncyCastle.Cms.CmsSignedDataGenerator
    {
        /// <summary>
        /// Signature policy added to CAdES signatures; null adds none.
        /// </summary>
        public Org.BouncyCastle.Asn1.Esf.SignaturePolicyIdentifier SignaturePolicy { get; set; }

        private BcX509Certificate signerCertificate;
        private string digestOid;
        private AttributeTable signerSignedAttributes;
        private AttributeTable signerUnsignedAttributes;

        /// <summary>
        /// Sets the signer that the next Generate signs for.
        /// </summary>
        public void AddSigner(X509Certificate2 certificate, BcX509Certificate cert, string digestOID, AttributeTable signedAttr, AttributeTable unsignedAttr)
        {
            signerCertificate = cert;
            digestOid = digestOID;
            signerSignedAttributes = signedAttr;
            signerUnsignedAttributes = unsignedAttr;
        }

        /// <summary>
        /// Signs the content for the signer set by AddSigner with the key of certificate.
        /// cadesAttributes adds signing-certificate-v2 and the signature policy; addDocumentAttributes
        /// adds the document name and description, when given.
        /// </summary>
        public CmsSignedData Generate(X509Certificate2 certificate, bool cadesAttributes, bool addDocumentAttributes, string signedContentType,
            CmsProcessable content, bool encapsulate, string documentName, string documentDescription)
        {
            Hashtable signedAttributes = signerSignedAttributes != null ? signerSignedAttributes.ToHashtable() : new Hashtable();
            if (cadesAttributes)
            {
                IssuerSerial issuerSerial = new IssuerSerial(new GeneralNames(new GeneralName(signerCertificate.IssuerDN)), new DerInteger(signerCertificate.SerialNumber));
                byte[] certificateHash = DigestUtilities.CalculateDigest(DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(digestOid)), signerCertificate.GetEncoded());
                EssCertIDv2 essCertId = new EssCertIDv2(new AlgorithmIdentifier(new DerObjectIdentifier(digestOid)), certificateHash, issuerSerial);
                AddAttribute(signedAttributes, PkcsObjectIdentifiers.IdAASigningCertificateV2, new SigningCertificateV2(new[] { essCertId }));
                if (SignaturePolicy != null)
                    AddAttribute(signedAttributes, PkcsObjectIdentifiers.IdAAEtsSigPolicyID, SignaturePolicy);
            }
            if (addDocumentAttributes && !string.IsNullOrEmpty(documentName))
                AddAttribute(signedAttributes, new DerObjectIdentifier("1.3.6.1.4.1.311.88.2.1"), new DerOctetString(Encoding.Unicode.GetBytes(documentName + "\0")));
            if (addDocumentAttributes && !string.IsNullOrEmpty(documentDescription))
                AddAttribute(signedAttributes, new DerObjectIdentifier("1.3.6.1.4.1.311.88.2.2"), new DerOctetString(Encoding.Unicode.GetBytes(documentDescription + "\0")));

            SignerInfoGeneratorBuilder builder = new SignerInfoGeneratorBuilder()
                .WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(new AttributeTable(signedAttributes)));
            if (signerUnsignedAttributes != null)
                builder = builder.WithUnsignedAttributeGenerator(new SimpleAttributeTableGenerator(signerUnsignedAttributes));
            AddSignerInfoGenerator(builder.Build(new CertificateSignatureFactory(certificate, digestOid), signerCertificate));

            return Generate(signedContentType, content, encapsulate);
        }

        private static void AddAttribute(Hashtable attributes, DerObjectIdentifier type, Asn1Encodable value)
        {
            attributes[type] = new Attribute(type, new DerSet(value));
        }

        /// <summary>
        /// Signs what BouncyCastle writes to the stream (the signed attributes) with the certificate's
        /// key, or with the external signature provider when one is set.
        /// </summary>
        private sealed class CertificateSignatureFactory : ISignatureFactory, IStreamCalculator, IBlockResult
        {
            private readonly X509Certificate2 certificate;
            private readonly string digestOid;
            private readonly string hashName;
            private MemoryStream data;

            internal CertificateSignatureFactory(X509Certificate2 certificate, string digestOid)
            {
                this.certificate = certificate;
                this.digestOid = digestOid;
                hashName = DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(digestOid)).Replace("-", "");
            }

            public object AlgorithmDetails
            {
                get
                {
                    string keyAlgorithm = EcdsaPrivateKey.IsEcCertificate(certificate) ? "ECDSA" : "RSA";
                    return new AlgorithmIdentifier(SignerUtilities.GetObjectIdentifier(hashName + "WITH" + keyAlgorithm));
                }
            }

            public IStreamCalculator CreateCalculator()
            {
                data = new MemoryStream();
                return this;
            }

            public Stream Stream
            {
                get { return data; }
            }

            public object GetResult()
            {
                return this;
            }

            public byte[] Collect()
            {
                byte[] signedData = data.ToArray();
                byte[] signature;
                if (DigitalCertificate.UseExternalSignatureProvider != null)
                    signature = DigitalCertificate.UseExternalSignatureProvider.ApplySignature(signedData, new Oid(digestOid));
                else if (EcdsaPrivateKey.IsEcCertificate(certificate))
                    using (ECDsa key = EcdsaPrivateKey.Get(certificate))
                        signature = key.SignData(signedData, new HashAlgorithmName(hashName));
                else
                    signature = certificate.GetRSAPrivateKey().SignData(signedData, new HashAlgorithmName(hashName), RSASignaturePadding.Pkcs1);
                return EcdsaSignatureEncoding.ToCmsSignatureValue(signature, certificate);
            }

            public int Collect(byte[] destination, int offset)
            {
                byte[] signature = Collect();
                Array.Copy(signature, 0, destination, offset, signature.Length);
                return signature.Length;
            }
        }
    }
}
