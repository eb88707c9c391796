/*
 * Runs xUnit tests of signing and verifying. Each test builds signers through NewSignature from
 * the test licence serial and a named test certificate, then signs a byte array or a temporary
 * file. It reads the result back through CadesVerify and also parses the raw CMS with
 * BouncyCastle, which checks the structure independently of the verifier under test. Together the
 * tests cover every standard, detached and hash combination, long-term attributes, co-signing,
 * signature policies, binary and PEM input, certificate status, and the errors the library
 * reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MiroDor;
using MiroDor.Cades;
using MiroDor.Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Security.Tests
{
    public class CadesTests
    {
        /// <summary>
        /// The same bytes are signed and then compared with the verifier's recovered content, so
        /// any change to them during signing fails the tests.
        /// </summary>
        private static readonly byte[] Document = Encoding.UTF8.GetBytes("The quarterly report.");

        /// <summary>
        /// The certificate name selects a test certificate through TestPki.Load: "signer" by
        /// default, "cosigner" and "expired" elsewhere. The serial is the licence string; an empty
        /// one throws, as ReportsTheErrorsItChecks shows.
        /// </summary>
        internal static CadesSignature NewSignature(CadesSignatureStandard standard, string certificate = "signer")
        {
            CadesSignature signature = new CadesSignature(TestPki.Serial);
            signature.DigitalSignatureCertificate = TestPki.Load(certificate);
            signature.SignatureStandard = standard;
            return signature;
        }

        internal static SignerInformation OnlySigner(byte[] cms)
        {
            // Single throws unless the CMS holds exactly one signer, so each caller also asserts
            // that no extra signer was added.
            return new CmsSignedData(cms).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        }

        /// <summary>
        /// Yields the full cross product: 2 standards times 2 detached values times every
        /// HashAlgorithm member. An enum with four members would give 16 cases.
        /// </summary>
        public static IEnumerable<object[]> SigningCases()
        {
            foreach (CadesSignatureStandard standard in new[] { CadesSignatureStandard.Cms, CadesSignatureStandard.CadesBes })
                foreach (bool detached in new[] { false, true })
                    foreach (HashAlgorithm hash in Enum.GetValues(typeof(HashAlgorithm)))
                        yield return new object[] { standard, detached, hash };
        }

        [Theory]
        [MemberData(nameof(SigningCases))]
        public void SignsFileAndBytesWithEveryStandardAndHash(CadesSignatureStandard standard, bool detached, HashAlgorithm hash)
        {
            CadesSignature signature = NewSignature(standard);
            signature.IsDetachedSignature = detached;
            signature.HashAlgorithm = hash;

            // The file overload and the byte overload are both exercised, and each result must
            // pass the same checks below.
            byte[] fromFile = signature.ApplyDigitalSignature(TestPki.TempFile("report.pdf", Document));
            byte[] fromBytes = signature.ApplyDigitalSignature(Document);

            foreach (byte[] cms in new[] { fromFile, fromBytes })
            {
                // A detached signature holds no content, so the document has to be passed
                // alongside; an embedded one is verified from the CMS alone.
                CadesVerify verify = detached ? new CadesVerify(cms, Document, TestPki.Serial) : new CadesVerify(cms, TestPki.Serial);
                CadesSignatureInfo info = verify.Signatures.Single();
                Assert.True(info.SignatureIsValid);
                Assert.Equal("Test Signer", info.SignatureCertificate.GetNameInfo(X509NameType.SimpleName, false));
                // new Oid(name) resolves a friendly name to its dotted value, so each
                // HashAlgorithm member name must be one that Oid recognises, for example SHA256.
                Assert.Equal(new System.Security.Cryptography.Oid(hash.ToString()).Value, info.HashAlgorithm.Value);
                Assert.Equal(standard, verify.SignatureStandard);
                Assert.Equal(Document, verify.UnsignedDocument);
                // SignedContent is null exactly when the content was left out, which ties the flag
                // to the actual CMS structure.
                Assert.Equal(detached, new CmsSignedData(cms).SignedContent == null);
                // The ?. makes a signer with no signed attributes count as lacking the attribute.
                // Plain CMS must lack it, while CAdES-BES must carry it.
                bool hasSigningCertificateV2 = OnlySigner(cms).SignedAttributes?[new DerObjectIdentifier("1.2.840.113549.1.9.16.2.47")] != null;
                Assert.Equal(standard == CadesSignatureStandard.CadesBes, hasSigningCertificateV2);
            }
        }

        [Theory]
        [InlineData(CadesSignatureStandard.CadesC, new[] { "1.2.840.113549.1.9.16.2.21", "1.2.840.113549.1.9.16.2.22" })]
        [InlineData(CadesSignatureStandard.CadesXL, new[] { "1.2.840.113549.1.9.16.2.21", "1.2.840.113549.1.9.16.2.22", "1.2.840.113549.1.9.16.2.23", "1.2.840.113549.1.9.16.2.24" })]
        public void LongTermStandardsAddTheirUnsignedAttributes(CadesSignatureStandard standard, string[] attributes)
        {
            // Uses the default embedded, non-detached signature.
            byte[] cms = NewSignature(standard).ApplyDigitalSignature(Document);

            SignerInformation signer = OnlySigner(cms);
            // Compares the exact sorted set of unsigned attribute identifiers, so any extra or
            // missing unsigned attribute fails. The expected arrays are already listed in
            // ascending order, and the CAdES-C set is the first two of the CAdES-XL set.
            Assert.Equal(attributes, signer.UnsignedAttributes.ToHashtable().Keys.Cast<DerObjectIdentifier>().Select(o => o.Id).OrderBy(o => o));
            CadesVerify verify = new CadesVerify(cms, TestPki.Serial);
            Assert.Equal(standard, verify.SignatureStandard);
            Assert.True(verify.Signatures.Single().SignatureIsValid);
        }

        [Theory]
        [InlineData(CadesSignatureStandard.Cms)]
        [InlineData(CadesSignatureStandard.CadesBes)]
        public void SigningASignatureAddsASecondSigner(CadesSignatureStandard standard)
        {
            byte[] first = NewSignature(standard).ApplyDigitalSignature(Document);
            // Signing a file that is already a signature must add a second signer to the same CMS
            // rather than wrap it. Names are sorted so the order of the signers does not matter.
            byte[] both = NewSignature(standard, "cosigner").ApplyDigitalSignature(TestPki.TempFile("report.pdf.p7s", first));

            CadesVerify verify = new CadesVerify(both, TestPki.Serial);
            Assert.Equal(new[] { "Second Signer", "Test Signer" },
                verify.Signatures.Select(s => s.SignatureCertificate.GetNameInfo(X509NameType.SimpleName, false)).OrderBy(n => n));
            Assert.All(verify.Signatures, s => Assert.True(s.SignatureIsValid));
            // The recovered content is still the original document, not the first signature.
            Assert.Equal(Document, verify.UnsignedDocument);
        }

        [Fact]
        public void SignaturePolicyIsAddedToCadesSignatures()
        {
            byte[] policyHash = new byte[32];
            CadesSignature signature = NewSignature(CadesSignatureStandard.CadesBes);
            // The same signature object is reused, so the second call must replace the first
            // policy. The URL run expects one qualifier, and the empty-URL run expects none.
            foreach (string url in new[] { "http://127.0.0.1/policy.pdf", "" })
            {
                signature.SetSignaturePolicyInformation("urn:oid:1.2.3.4.5", policyHash, "2.16.840.1.101.3.4.2.1", url);
                SignerInformation signer = OnlySigner(signature.ApplyDigitalSignature(Document));

                var attribute = signer.SignedAttributes[new DerObjectIdentifier("1.2.840.113549.1.9.16.2.15")];
                SignaturePolicyId policy = SignaturePolicyId.GetInstance(attribute.AttrValues[0]);
                // The urn:oid: prefix is stripped, leaving only the dotted identifier in the
                // attribute.
                Assert.Equal("1.2.3.4.5", policy.SigPolicyIdentifier.Id);
                Assert.Equal(policyHash, policy.SigPolicyHash.GetHashValue());
                // The ?. and ?? treat an absent qualifier list as zero qualifiers.
                Assert.Equal(url == "" ? 0 : 1, policy.GetSigPolicyQualifiers()?.Length ?? 0);
            }

            // The policy is the instance's own: another signature object adds none.
            SignerInformation other = OnlySigner(NewSignature(CadesSignatureStandard.CadesBes).ApplyDigitalSignature(Document));
            Assert.Null(other.SignedAttributes[new DerObjectIdentifier("1.2.840.113549.1.9.16.2.15")]);
        }

        [Fact]
        public void VerifiesFilesInBinaryAndPemFormAndDetachedSignatures()
        {
            byte[] embedded = NewSignature(CadesSignatureStandard.CadesBes).ApplyDigitalSignature(Document);
            // Wraps the same CMS as PEM text with Base64 line breaks, to check that the verifier
            // accepts text input as well as binary.
            string pem = "-----BEGIN PKCS7-----\n" + Convert.ToBase64String(embedded, Base64FormattingOptions.InsertLineBreaks) + "\n-----END PKCS7-----\n";

            foreach (string file in new[] { TestPki.TempFile("report.pdf.p7s", embedded), TestPki.TempFile("report.pdf.p7m", Encoding.ASCII.GetBytes(pem)) })
            {
                CadesVerify verify = new CadesVerify(file, TestPki.Serial);
                CadesSignatureInfo info = verify.Signatures.Single();
                // The document name is the file name minus its signature extension, for both .p7s
                // and .p7m.
                Assert.Equal("report.pdf", verify.DocumentName);
                Assert.Equal(CadesSignatureStandard.CadesBes, verify.SignatureStandard);
                Assert.True(info.SignatureIsValid);
                // The check compares against UtcNow, so SignatureTime must be in UTC. The window
                // allows five minutes of slow runs and one minute of clock skew.
                Assert.InRange(info.SignatureTime, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
                Assert.False(info.SignatureIsTimestamped);
                Assert.Equal(Document, verify.UnsignedDocument);
            }

            CadesSignature detachedSignature = NewSignature(CadesSignatureStandard.CadesBes);
            detachedSignature.IsDetachedSignature = true;
            byte[] detached = detachedSignature.ApplyDigitalSignature(Document);
            Assert.True(new CadesVerify(detached, Document, TestPki.Serial).Signatures.Single().SignatureIsValid);
            // Altered content gives an invalid result rather than an exception.
            Assert.False(new CadesVerify(detached, Encoding.UTF8.GetBytes("An altered report."), TestPki.Serial).Signatures.Single().SignatureIsValid);
        }

        [Fact]
        public void CertificateValidityDatesDecideItsStatus()
        {
            // With VerificationType.None the expected status follows the certificates' validity
            // dates, so "expired" must be a certificate whose NotAfter has passed.
            Assert.Equal(CertificateStatus.CertificateIsValid, DigitalCertificate.VerifyDigitalCertificate(TestPki.Load("signer"), VerificationType.None));
            Assert.Equal(CertificateStatus.CertificateIsExpired, DigitalCertificate.VerifyDigitalCertificate(TestPki.Load("expired"), VerificationType.None));
        }

        [Fact]
        public void ReportsTheErrorsItChecks()
        {
            CadesSignature signature = NewSignature(CadesSignatureStandard.CadesBes);
            // A missing input file throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => signature.ApplyDigitalSignature(Path.Combine(TestPki.Dir, "missing.pdf")));

            signature.DigitalSignatureCertificate = null;
            // Checks the message text as well as the exception type.
            Assert.Equal("Digital signature certificate is not set.", Assert.Throws<NullReferenceException>(() => signature.ApplyDigitalSignature(Document)).Message);

            // An empty serial for the signer and a null serial for the verifier must both be
            // refused with a licensing message.
            Assert.StartsWith("Licensing error: ", Assert.Throws<ArgumentException>(() => new CadesSignature("")).Message);
            Assert.StartsWith("Licensing error: ", Assert.Throws<ArgumentException>(() => new CadesVerify(Document, null)).Message);
            // A serial that does not verify, here with an empty signature part, runs in demo mode.
            Assert.True(new CadesVerify(NewSignature(CadesSignatureStandard.CadesBes).ApplyDigitalSignature(Document), "ACME Corp:").Signatures.Single().SignatureIsValid);

            // Bytes that are not a CMS structure must throw; ThrowsAny also accepts derived
            // exception types.
            Assert.ThrowsAny<Exception>(() => new CadesVerify(TestPki.TempFile("notes.txt.p7s", Document), TestPki.Serial));
        }
    }
}
