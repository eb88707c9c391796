using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MiroDor.Certificates
{
    /// <summary>
    /// ECDSA signature encoding conversion between the representation produced by
    /// <c>ECDsa.SignHash</c> and the one required by CMS and XML DSig.
    /// </summary>
    internal static class EcdsaSignatureEncoding
    {
        /// <summary>Converts a raw signature R||S to an ASN.1 encoded (DER Ecdsa-Sig-Value) signature.</summary>
        /// <param name="rawSignature">The raw signature R||S (<c>2*FieldSize</c> bytes).</param>
        internal static byte[] RawToDer(byte[] rawSignature)
        {
            // A raw signature is R and S of equal length put one after the other, so the length
            // must be even and at least 2.
            if (rawSignature == null || rawSignature.Length < 2 || rawSignature.Length % 2 != 0)
                throw new ArgumentException("Invalid ECDSA raw signature length", "rawSignature");

            int partSize = rawSignature.Length / 2;

            // Sign 1 reads the bytes as unsigned big-endian; DerInteger then adds a leading zero
            // when the top bit is set, so R and S stay positive.
            BigInteger r = new BigInteger(1, rawSignature, 0, partSize);
            BigInteger s = new BigInteger(1, rawSignature, partSize, partSize);

            return new DerSequence(new DerInteger(r), new DerInteger(s)).GetDerEncoded();
        }

        /// <summary>The value inserted into the CMS SignerInfo.SignatureValue (ECDSA signatures are ASN.1 encoded).</summary>
        /// <param name="signature">The signature as returned by the hashing implementation.</param>
        /// <param name="certificate">The certificate whose key created the signature.</param>
        internal static byte[] ToCmsSignatureValue(byte[] signature, X509Certificate2 certificate)
        {
            if (signature == null || certificate == null) return signature;

            // only a (possible) raw ECDSA signature is converted - DER signatures and RSA signatures are left as they are
            int keySize = GetEcKeySize(certificate);
            // A signature that already parses as DER is left as is; only a raw one is converted.
            if (keySize <= 0 || IsDerSignature(signature, keySize)) return signature;

            // Only a length of exactly twice the field size is read as raw R||S; for P-256 that is
            // 2 * 32 = 64 bytes. Any other length is returned unchanged.
            if (signature.Length == 2 * GetFieldSize(keySize))
                return RawToDer(signature);

            return signature;
        }

        /// <summary>The value inserted into the XML Signature SignatureValue (ECDSA signatures are a raw concatenation R||S; otherwise the signature is not valid).</summary>
        /// <param name="signature">The signature as returned by the hashing implementation.</param>
        /// <param name="certificate">The certificate whose key created the signature.</param>
        internal static byte[] ToXmlSignatureValue(byte[] signature, X509Certificate2 certificate)
        {
            if (signature == null || certificate == null) return signature;

            // Only DER sequence is converted - other signatures are left as they are.
            int keySize = GetEcKeySize(certificate);
            if (keySize <= 0 || !IsDerSignature(signature, keySize)) return signature;

            int partSize = GetFieldSize(keySize);

            // R and S are left-padded with zeros to the field size; for P-521 each half is (521 +
            // 7) / 8 = 66 bytes, 132 bytes in all.
            Asn1Sequence sequence = (Asn1Sequence)Asn1Object.FromByteArray(signature);
            byte[] r = DerInteger.GetInstance(sequence[0]).PositiveValue.ToByteArrayUnsigned();
            byte[] s = DerInteger.GetInstance(sequence[1]).PositiveValue.ToByteArrayUnsigned();

            byte[] xml = new byte[2 * partSize];
            Buffer.BlockCopy(r, 0, xml, partSize - r.Length, r.Length);
            Buffer.BlockCopy(s, 0, xml, 2 * partSize - s.Length, s.Length);

            return xml;
        }

        /// <summary>Converts every ECDSA signature of a CMS signed message to the representation required by CMS (invalid signatures otherwise).</summary>
        /// <param name="cms">The CMS signed message produced by SignedCms.</param>
        /// <param name="certificate">The CMS signer certificate.</param>
        /// <returns>The CMS signed message in the right encoding; <paramref name="cms"/> if the conversion was not needed.</returns>
        internal static byte[] NormalizeCmsSignature(byte[] cms, X509Certificate2 certificate)
        {
            if (cms == null || certificate == null) return cms;
            if (GetEcKeySize(certificate) <= 0) return cms;

            X509Certificate bcCertificate = new X509CertificateParser().ReadCertificate(certificate.RawData);

            // Only SignerInfos matched by issuer and serial number to this certificate are
            // rewritten; other signers are copied unchanged.
            ContentInfo ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(cms));
            SignedData signedData = SignedData.GetInstance(ci.Content);

            bool changed = false;
            Asn1EncodableVector signers = new Asn1EncodableVector();

            foreach (object item in signedData.SignerInfos)
            {
                SignerInfo signerInfo = SignerInfo.GetInstance(item);

                if (IsSignedBy(signerInfo, bcCertificate))
                {
                    byte[] signatureValue = signerInfo.EncryptedDigest.GetOctets();
                    byte[] converted = ToCmsSignatureValue(signatureValue, certificate);
                    // ToCmsSignatureValue returns the same array instance when no conversion took
                    // place, so a reference compare detects whether this signer changed.
                    if (!object.ReferenceEquals(converted, signatureValue))
                    {
                        signerInfo = new SignerInfo(signerInfo.SignerID, signerInfo.DigestAlgorithm,
                            signerInfo.AuthenticatedAttributes, signerInfo.DigestEncryptionAlgorithm,
                            new DerOctetString(converted), signerInfo.UnauthenticatedAttributes);
                        changed = true;
                    }
                }

                signers.Add(signerInfo);
            }

            // When no signer changed, the input bytes are returned untouched so that their
            // original encoding is kept.
            if (!changed) return cms;

            SignedData newSignedData = new SignedData(signedData.DigestAlgorithms, signedData.EncapContentInfo,
                signedData.Certificates, signedData.CRLs, new DerSet(signers));

            return new ContentInfo(ci.ContentType, newSignedData).GetEncoded();
        }

        /// <summary>True if the CMS signer states the ECC public key algorithm (1.2.840.10045.2.1) as its signature algorithm.</summary>
        internal static bool UsesEcPublicKeyAlgorithm(SignerInformation signer)
        {
            return signer.EncryptionAlgOid == EcdsaPrivateKey.EcPublicKeyOid;
        }

        /// <summary>
        /// Verifies the ECDSA signature of a CMS signer whose signature algorithm is the ECC public key algorithm,
        /// using the <c>withECDSA</c> signer of its digest algorithm.
        /// </summary>
        /// <param name="signer">A CMS signer using the ECC public key algorithm and a standard digest algorithm (SHA-2/SHA-3).</param>
        /// <param name="publicKey">The public key of the signer certificate.</param>
        /// <param name="content">The original message (detached signature).</param>
        internal static bool VerifyEcPublicKeySigner(SignerInformation signer, AsymmetricKeyParameter publicKey, byte[] content)
        {
            // The signature covers the DER SET OF encoding of the signed attributes, not the
            // content itself; without signed attributes this check cannot be done and returns
            // false.
            byte[] signedAttributes = signer.GetEncodedSignedAttributes(); // SET OF Attribute (DER)
            if (signedAttributes == null || content == null) return false;

            // RFC 5652 - the message digest attribute must match the signed content
            Org.BouncyCastle.Asn1.Cms.Attribute digestAttribute = signer.SignedAttributes[CmsAttributes.MessageDigest];
            if (digestAttribute == null) return false;

            byte[] messageDigest = Asn1OctetString.GetInstance(digestAttribute.AttrValues[0]).GetOctets();
            byte[] calculatedDigest = DigestUtilities.CalculateDigest(signer.DigestAlgOid, content);
            // Constant-time compare of the messageDigest attribute with a digest of the detached
            // content; a mismatch fails before the signature is checked.
            if (!Arrays.ConstantTimeAreEqual(messageDigest, calculatedDigest)) return false;

            // The signer name is built as digest name plus "withECDSA", for example
            // SHA256withECDSA, because the signer only states the id-ecPublicKey OID and no
            // signature algorithm.
            ISigner sig = SignerUtilities.GetSigner(DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(signer.DigestAlgOid)) + "withECDSA");
            sig.Init(false, publicKey);
            sig.BlockUpdate(signedAttributes, 0, signedAttributes.Length);

            return sig.VerifySignature(signer.GetSignature());
        }

        private static bool IsSignedBy(SignerInfo signerInfo, X509Certificate certificate)
        {
            // Only an IssuerAndSerialNumber signer ID is matched; a tagged SubjectKeyIdentifier ID
            // never counts as signed by this certificate.
            if (signerInfo.SignerID.IsTagged) return false;

            IssuerAndSerialNumber sid = IssuerAndSerialNumber.GetInstance(signerInfo.SignerID.ID);
            return sid.SerialNumber.Value.Equals(certificate.SerialNumber) && sid.Name.Equivalent(certificate.IssuerDN);
        }

        /// <summary>The ECC key size in bits, or 0 if the certificate does not use the ECC public key algorithm (RSA).</summary>
        private static int GetEcKeySize(X509Certificate2 certificate)
        {
            if (new System.Security.Cryptography.Oid(certificate.GetKeyAlgorithm()).Value != EcdsaPrivateKey.EcPublicKeyOid) return 0;

            using (ECDsa key = certificate.GetECDsaPublicKey())
                return key == null ? 0 : key.KeySize;
        }

        /// <summary>The ECC field size in bytes - the length of a raw signature part R or S (8 bits == 1 byte).</summary>
        private static int GetFieldSize(int keySize)
        {
            // Rounds bits up to whole bytes; for P-256, (256 + 7) / 8 = 32.
            return (keySize + 7) / 8;
        }

        /// <summary>True if the signature is an ASN.1 encoded ECDsa-Sig-Value sequence SEQUENCE { INTEGER r, INTEGER s }.</summary>
        private static bool IsDerSignature(byte[] signature, int keySize)
        {
            try
            {
                Asn1Sequence sequence = Asn1Object.FromByteArray(signature) as Asn1Sequence;
                if (sequence == null || sequence.Count != 2) return false;

                DerInteger r = sequence[0] as DerInteger, s = sequence[1] as DerInteger;
                if (r == null || s == null || r.Value.SignValue <= 0 || s.Value.SignValue <= 0) return false;
                // R and S larger than the key size cannot come from this key, so such a value is
                // not taken as a DER signature.
                if (r.Value.BitLength > keySize || s.Value.BitLength > keySize) return false;

                // Reject any signature that is not canonical DER - for example BER with
                // non-minimal INTEGER or indefinite lengths.
                return Arrays.AreEqual(sequence.GetDerEncoded(), signature);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
