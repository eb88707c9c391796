/*
 * Checks the XmlSignature class from the outside: it signs XML files and streams with a test
 * certificate, verifies them, and reads back the signature count, certificate and algorithm.
 * NewSignature and Signed give each test a fresh signer and a signed copy of the Invoice sample in
 * a temp file, so tests share no signature state. Other tests set SignatureType or the KeyInfo
 * options before signing and inspect the XML produced. They also check the error messages for
 * missing, duplicate and absent signatures, and use the SHA-512 signature description directly
 * with SignedXml.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using MiroDor;
using Xunit;

namespace Security.Tests
{
    public class XmlSignatureTests
    {
        /// <summary>
        /// The comment gives the WithComments canonicalization types something to keep, and the
        /// tamper test edits the Total.
        /// </summary>
        private const string Invoice = "<Invoice><!-- draft --><Number>42</Number><Total>100.00</Total></Invoice>";

        private static XmlSignature NewSignature()
        {
            // The certificate loaded as signer has its private key, unlike the signer.cer file
            // used in the no-key test.
            return new XmlSignature(TestPki.Serial) { DigitalSignatureCertificate = TestPki.Load("signer") };
        }

        private static string Signed(XmlSignature signature)
        {
            // The output path is first created as an empty temp file and is then written by the
            // signing call.
            string output = TestPki.TempFile("invoice.signed.xml", new byte[0]);
            signature.ApplyDigitalSignature(TestPki.TempFile("invoice.xml", Encoding.UTF8.GetBytes(Invoice)), output);
            return output;
        }

        [Fact]
        public void SignsFilesAndStreamsThatVerifyUntilAltered()
        {
            XmlSignature signature = NewSignature();
            X509Certificate2 certificate = TestPki.Load("signer");
            string signedFile = Signed(signature);

            MemoryStream signedStream = new MemoryStream();
            signature.ApplyDigitalSignature(new MemoryStream(Encoding.UTF8.GetBytes(Invoice)), signedStream);
            // Signing from a stream must give bytes that verify like the file, with or without a
            // given certificate.
            byte[] streamBytes = signedStream.ToArray();

            Assert.True(signature.VerifyDigitalSignature(signedFile));
            Assert.True(signature.VerifyDigitalSignature(signedFile, certificate));
            Assert.True(signature.VerifyDigitalSignature(new MemoryStream(streamBytes)));
            Assert.True(signature.VerifyDigitalSignature(new MemoryStream(streamBytes), certificate));
            // An intact file still fails when it is checked against a different certificate.
            Assert.False(signature.VerifyDigitalSignature(signedFile, TestPki.Load("cosigner")));

            // Changing the total after signing breaks the digest, so verification returns false
            // rather than throwing.
            File.WriteAllText(signedFile, File.ReadAllText(signedFile).Replace("100.00", "999.00"));
            Assert.False(signature.VerifyDigitalSignature(signedFile));
        }

        [Fact]
        public void ACertificateWithoutItsPrivateKeySignsNothing()
        {
            // A .cer file holds only the public certificate, so signing must throw and must not
            // create the output file.
            XmlSignature noKey = new XmlSignature(TestPki.Serial) { DigitalSignatureCertificate = new X509Certificate2(Path.Combine(TestPki.Dir, "signer.cer")) };
            string output = Path.Combine(TestPki.Dir, "unsigned.xml");
            Assert.ThrowsAny<CryptographicException>(() => noKey.ApplyDigitalSignature(TestPki.TempFile("invoice.xml", Encoding.UTF8.GetBytes(Invoice)), output));
            Assert.False(File.Exists(output));
        }

        [Theory]
        [InlineData(XmlSignatureType.Default, "http://www.w3.org/TR/2001/REC-xml-c14n-20010315")]
        [InlineData(XmlSignatureType.DefaultWithComments, "http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments")]
        [InlineData(XmlSignatureType.Exclusive, "http://www.w3.org/2001/10/xml-exc-c14n#")]
        [InlineData(XmlSignatureType.ExclusiveWithComments, "http://www.w3.org/2001/10/xml-exc-c14n#WithComments")]
        public void EachSignatureTypeGivesItsCanonicalizationMethod(XmlSignatureType type, string method)
        {
            XmlSignature signature = NewSignature();
            signature.SignatureType = type;
            string signedFile = Signed(signature);

            XmlDocument document = new XmlDocument();
            document.Load(signedFile);
            // SignedInfo has one CanonicalizationMethod, whose Algorithm URI must match the chosen
            // type; the file must still verify for each type.
            Assert.Equal(method, ((XmlElement)document.GetElementsByTagName("CanonicalizationMethod")[0]).GetAttribute("Algorithm"));
            Assert.True(signature.VerifyDigitalSignature(signedFile));
        }

        [Theory]
        [InlineData(true, true, 1, 1)]
        [InlineData(false, true, 0, 1)]
        [InlineData(true, false, 1, 0)]
        public void KeyInfoHoldsTheChosenClauses(bool includeKeyInfo, bool includeCertificate, int keyValues, int certificates)
        {
            // The two options are independent: RSAKeyValue appears once only when IncludeKeyInfo
            // is set, and X509Certificate appears once only when IncludeSignatureCertificate is
            // set.
            XmlSignature signature = NewSignature();
            signature.IncludeKeyInfo = includeKeyInfo;
            signature.IncludeSignatureCertificate = includeCertificate;
            XmlDocument document = new XmlDocument();
            document.Load(Signed(signature));

            Assert.Equal(keyValues, document.GetElementsByTagName("RSAKeyValue").Count);
            Assert.Equal(certificates, document.GetElementsByTagName("X509Certificate").Count);
        }

        [Fact]
        public void ReadsCountCertificateAndAlgorithm()
        {
            XmlSignature signature = NewSignature();
            string signedFile = Signed(signature);

            Assert.Equal(1, signature.GetNumberOfSignatures(signedFile));
            // An unsigned stream counts as zero instead of throwing, unlike VerifyDigitalSignature
            // below.
            Assert.Equal(0, signature.GetNumberOfSignatures(new MemoryStream(Encoding.UTF8.GetBytes(Invoice))));

            // Only XML signatures count: a document's own Signature element is content, and a prefixed one is a signature.
            string form = TestPki.TempFile("form.xml", Encoding.UTF8.GetBytes("<Form><Signature>J. Smith</Signature></Form>"));
            string signedForm = Path.Combine(TestPki.Dir, "form.signed.xml");
            signature.ApplyDigitalSignature(form, signedForm);
            // The form's own unqualified Signature element is not counted, so the signed form has
            // a count of one, not two.
            Assert.Equal(1, signature.GetNumberOfSignatures(signedForm));
            Assert.True(signature.VerifyDigitalSignature(signedForm));
            // Rewriting the element to use a ds prefix keeps its namespace URI, so it must still
            // be counted.
            string prefixed = TestPki.TempFile("prefixed.xml", Encoding.UTF8.GetBytes(File.ReadAllText(signedFile)
                .Replace("<Signature xmlns=\"", "<ds:Signature xmlns:ds=\"").Replace("</Signature>", "</ds:Signature>")));
            Assert.Equal(1, signature.GetNumberOfSignatures(prefixed));
            Assert.Equal(TestPki.Load("signer").Thumbprint, signature.GetDigitalSignatureCertificate(signedFile).Thumbprint);
            Assert.Equal(TestPki.Load("signer").Thumbprint, signature.GetDigitalSignatureCertificate(File.OpenRead(signedFile)).Thumbprint);
            // The algorithm is returned as a short name rather than the SignatureMethod URI.
            Assert.Equal("RSA-SHA256", signature.GetSignatureAlgorithm(signedFile));
            Assert.Equal("RSA-SHA256", signature.GetSignatureAlgorithm(File.OpenRead(signedFile)));
        }

        [Fact]
        public void ReportsTheErrorsItChecks()
        {
            XmlSignature signature = NewSignature();
            string output = Path.Combine(TestPki.Dir, "never.xml");
            // A missing input path throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => signature.ApplyDigitalSignature(Path.Combine(TestPki.Dir, "missing.xml"), output));

            string signedFile = Signed(signature);
            string resigned = TestPki.TempFile("resigned.xml", Encoding.UTF8.GetBytes("<old />"));
            Assert.Equal("The XML document is already signed; only one digital signature is allowed.",
                Assert.Throws<CryptographicException>(() => signature.ApplyDigitalSignature(signedFile, resigned)).Message);
            // A refused second signature leaves an existing output file's text unchanged.
            Assert.Equal("<old />", File.ReadAllText(resigned));
            // Signed in place: the error leaves the signed input as it was.
            Assert.Throws<CryptographicException>(() => signature.ApplyDigitalSignature(signedFile, signedFile));
            Assert.True(signature.VerifyDigitalSignature(signedFile));

            XmlDocument twice = new XmlDocument();
            twice.Load(signedFile);
            // Appending a copy of the Signature element gives a document with two signatures,
            // which verification refuses with its own message.
            twice.DocumentElement.AppendChild(twice.ImportNode(twice.GetElementsByTagName("Signature")[0], true));
            string twiceFile = TestPki.TempFile("twice.xml", Encoding.UTF8.GetBytes(twice.OuterXml));
            Assert.Equal("The XML document has more than one digital signature.", Assert.Throws<CryptographicException>(() => signature.VerifyDigitalSignature(twiceFile)).Message);
            Assert.Equal("The XML document has no digital signature.",
                Assert.Throws<CryptographicException>(() => signature.VerifyDigitalSignature(new MemoryStream(Encoding.UTF8.GetBytes(Invoice)))).Message);

            signature.DigitalSignatureCertificate = null;
            // With no certificate set, signing throws NullReferenceException carrying this
            // message.
            Assert.Equal("Digital signature certificate is not set.",
                Assert.Throws<NullReferenceException>(() => signature.ApplyDigitalSignature(TestPki.TempFile("a.xml", Encoding.UTF8.GetBytes(Invoice)), output)).Message);
        }

        [Fact]
        public void Sha512SignatureDescriptionSignsAndVerifies()
        {
            const string method = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";
            // Registers the SHA-512 description under the RSA-SHA512 URI in CryptoConfig, for the
            // whole process, so SignedXml can resolve the method both when signing and when
            // checking.
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA512SignatureDescription), method);
            XmlDocument document = new XmlDocument();
            document.LoadXml(Invoice);
            // The same key object both signs and checks, so no certificate chain takes part.
            RSACryptoServiceProvider key = (RSACryptoServiceProvider)TestPki.Load("signer").PrivateKey;

            SignedXml signedXml = new SignedXml(document) { SigningKey = key };
            signedXml.SignedInfo.SignatureMethod = method;
            Reference reference = new Reference("");
            // The empty URI references the whole document, and the enveloped transform removes the
            // Signature element before digesting, so appending it afterwards leaves the digest
            // valid.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));

            SignedXml check = new SignedXml(document);
            check.LoadXml((XmlElement)document.GetElementsByTagName("Signature")[0]);
            // Reading the signature back shows that SignedInfo holds the SHA-512 method URI.
            Assert.Equal(method, check.SignatureMethod);
            Assert.True(check.CheckSignature(key));
        }
    }
}
