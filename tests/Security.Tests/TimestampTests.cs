using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MiroDor.Cades;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The time-stamp stand-in (one open, one asking for credentials), the CA's OCSP responder and
    /// its CRL on loopback, with the test CA trusted so that chains reach it.
    /// </summary>
    public sealed class LoopbackServices : IDisposable
    {
        internal readonly Uri Tsa = new Uri("http://127.0.0.1:" + TestPki.FreePort() + "/");
        internal readonly Uri AuthenticatedTsa = new Uri("http://127.0.0.1:" + TestPki.FreePort() + "/");
        private readonly List<Process> revocation = new List<Process>();
        private readonly List<Process> timeStamping = new List<Process>();
        private readonly string caThumbprint = new X509Certificate2(Path.Combine(TestPki.Dir, "ca.crt")).Thumbprint;
        private readonly string subCaThumbprint = new X509Certificate2(Path.Combine(TestPki.Dir, "sub.crt")).Thumbprint;

        public LoopbackServices()
        {
            TestPki.Run("certmgr", "-add -c Trust " + Path.Combine(TestPki.Dir, "ca.crt"));
            TestPki.Run("certmgr", "-add -c CA " + Path.Combine(TestPki.Dir, "sub.crt"));
            string tsa = Path.Combine(TestPki.TestsDir, "..", "stubs", "tsa_server.py") + " {0} " + Path.Combine(TestPki.Dir, "tsa.crt") + " " + Path.Combine(TestPki.Dir, "tsa.key");
            timeStamping.Add(Start("python3", string.Format(tsa, Tsa.Port), Tsa.Port));
            timeStamping.Add(Start("python3", string.Format(tsa, AuthenticatedTsa.Port) + " tsa secret", AuthenticatedTsa.Port));
            StartRevocation();
        }

        internal void StartRevocation()
        {
            revocation.Add(Start("openssl", "ocsp -index index.txt -CA ca.crt -rsigner ca.crt -rkey ca.key -port " + TestPki.OcspPort, 0));
            revocation.Add(Start("python3", "-m http.server " + TestPki.CrlPort + " --bind 127.0.0.1", TestPki.CrlPort));
        }

        internal void StopRevocation()
        {
            Stop(revocation);
        }

        /// <summary>
        /// Starts a server and waits until it listens: port 0 means openssl's OCSP responder, which
        /// says so on standard error (a probing connection would hold its only worker).
        /// </summary>
        private static Process Start(string file, string arguments, int port)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = TestPki.Dir, RedirectStandardError = port == 0 });
            if (port == 0)
            {
                while (!process.StandardError.ReadLine().Contains("waiting for OCSP client connections"))
                {
                }
                return process;
            }
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", port))
                        return process;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException(file + " did not start on port " + port);
        }

        private static void Stop(List<Process> processes)
        {
            foreach (Process process in processes)
            {
                process.Kill();
                process.WaitForExit();
            }
            processes.Clear();
        }

        public void Dispose()
        {
            Stop(revocation);
            Stop(timeStamping);
            TestPki.Run("certmgr", "-del -c Trust " + caThumbprint);
            TestPki.Run("certmgr", "-del -c CA " + subCaThumbprint);
        }
    }

    public class TimestampTests : IClassFixture<LoopbackServices>
    {
        private static readonly byte[] Document = Encoding.UTF8.GetBytes("Time-stamped contract.");
        private readonly LoopbackServices services;

        public TimestampTests(LoopbackServices services)
        {
            this.services = services;
        }

        private CadesSignature NewSignature(CadesSignatureStandard standard, bool timeStamped = true)
        {
            CadesSignature signature = CadesTests.NewSignature(standard);
            if (timeStamped)
                signature.TimeStamping.ServerUrl = services.Tsa;
            return signature;
        }

        private static Hashtable Unsigned(byte[] cms)
        {
            return CadesTests.OnlySigner(cms).UnsignedAttributes.ToHashtable();
        }

        private static Asn1Encodable Value(Hashtable attributes, string oid)
        {
            return ((Org.BouncyCastle.Asn1.Cms.Attribute)attributes[new DerObjectIdentifier(oid)]).AttrValues[0];
        }

        private static TimeStampToken Token(byte[] cms, string oid = "1.2.840.113549.1.9.16.2.14")
        {
            return new TimeStampToken(new CmsSignedData(Value(Unsigned(cms), oid).GetEncoded()));
        }

        /// <summary>
        /// Tags of the parts a RevocationValues holds: 0 CRLs, 1 OCSP responses, 2 other values.
        /// </summary>
        private static int[] Parts(RevocationValues values)
        {
            return Asn1Sequence.GetInstance(values.ToAsn1Object()).Cast<Asn1TaggedObject>().Select(part => part.TagNo).ToArray();
        }

        [Fact]
        public void SignatureTimeStampCoversTheSignatureValueAndCarriesTheRequestSettings()
        {
            CadesSignature signature = NewSignature(CadesSignatureStandard.CadesBes);
            signature.TimeStamping.UseNonce = true;
            signature.TimeStamping.PolicyOid = new Oid("1.2.3.4.5");
            byte[] cms = signature.ApplyDigitalSignature(Document);

            TimeStampToken token = Token(cms);
            byte[] signatureValue = CadesTests.OnlySigner(cms).GetSignature();
            Assert.Equal(SHA256.Create().ComputeHash(signatureValue), token.TimeStampInfo.GetMessageImprintDigest());
            Assert.NotNull(token.TimeStampInfo.Nonce);
            Assert.Equal("1.2.3.4.5", token.TimeStampInfo.Policy);

            CadesSignature plain = NewSignature(CadesSignatureStandard.CadesBes);
            plain.TimeStamping.HashAlgorithm = MiroDor.HashAlgorithm.SHA512;
            TimeStampToken plainToken = Token(plain.ApplyDigitalSignature(Document));
            Assert.Null(plainToken.TimeStampInfo.Nonce);
            Assert.Equal("1.2.3.4.1", plainToken.TimeStampInfo.Policy);
            Assert.Equal("2.16.840.1.101.3.4.2.3", plainToken.TimeStampInfo.MessageImprintAlgOid);
        }

        [Fact]
        public void CredentialsReachTheServer()
        {
            CadesSignature signature = NewSignature(CadesSignatureStandard.CadesBes);
            signature.TimeStamping.ServerUrl = services.AuthenticatedTsa;
            signature.TimeStamping.UserName = "tsa";
            signature.TimeStamping.Password = "secret";
            Assert.NotNull(Token(signature.ApplyDigitalSignature(Document)));

            signature.TimeStamping.Password = "wrong";
            Assert.Contains("401", Assert.Throws<WebException>(() => signature.ApplyDigitalSignature(Document)).Message);
        }

        [Fact]
        public void VerifyReadsTheTimeStamp()
        {
            DateTime before = DateTime.UtcNow.AddSeconds(-2);
            CadesVerify verify = new CadesVerify(NewSignature(CadesSignatureStandard.CadesBes).ApplyDigitalSignature(Document), TestPki.Serial);

            CadesSignatureInfo info = verify.Signatures.Single();
            Assert.True(info.SignatureIsTimestamped);
            Assert.True(info.SignatureIsValid);
            Assert.InRange(info.TimestampInfo.SignatureTime, before, DateTime.UtcNow.AddSeconds(2));
            Assert.Equal("Test TSA", info.TimestampInfo.TsaCertificate.GetNameInfo(X509NameType.SimpleName, false));
            Assert.Equal(new[] { "1", "500", "0" }, new[] { info.TimestampInfo.Accuracy.Seconds, info.TimestampInfo.Accuracy.Milliseconds, info.TimestampInfo.Accuracy.Microseconds });
        }

        [Fact]
        public void CadesCReferencesTheCaAndItsCrl()
        {
            Hashtable attributes = Unsigned(NewSignature(CadesSignatureStandard.CadesC, timeStamped: false).ApplyDigitalSignature(Document));

            OtherCertID certificate = CompleteCertificateRefs.GetInstance(Value(attributes, "1.2.840.113549.1.9.16.2.21")).GetOtherCertIDs().Single();
            byte[] caCertificate = new X509Certificate2(Path.Combine(TestPki.Dir, "ca.crt")).RawData;
            Assert.Equal(SHA256.Create().ComputeHash(caCertificate), certificate.OtherCertHash.GetHashValue());
            Assert.Equal("2.16.840.1.101.3.4.2.1", certificate.OtherCertHash.HashAlgorithm.Algorithm.Id);

            CrlValidatedID crl = CompleteRevocationRefs.GetInstance(Value(attributes, "1.2.840.113549.1.9.16.2.22")).GetCrlOcspRefs().Single().CrlIDs.GetCrls().Single();
            Assert.Equal(SHA256.Create().ComputeHash(File.ReadAllBytes(Path.Combine(TestPki.Dir, "ca.crl"))), crl.CrlHash.GetHashValue());
            Assert.Equal("2.16.840.1.101.3.4.2.1", crl.CrlHash.HashAlgorithm.Algorithm.Id);
            Assert.Null(attributes[new DerObjectIdentifier("1.2.840.113549.1.9.16.2.24")]);

            // Under an intermediate CA: the intermediate and the CA, each named by its issuer, the CA.
            Hashtable chained = Unsigned(CadesTests.NewSignature(CadesSignatureStandard.CadesC, "subsigner").ApplyDigitalSignature(Document));
            OtherCertID[] references = CompleteCertificateRefs.GetInstance(Value(chained, "1.2.840.113549.1.9.16.2.21")).GetOtherCertIDs();
            Assert.Equal(2, references.Length);
            foreach (OtherCertID reference in references)
                Assert.Equal(new X509Certificate2(caCertificate).SubjectName.Name, new X500DistinguishedName(reference.IssuerSerial.Issuer.GetNames().Single().Name.ToAsn1Object().GetEncoded()).Name);
        }

        [Fact]
        public void CadesXLCarriesCertificateAndRevocationValuesAndItsTimeStamp()
        {
            CadesSignature signature = NewSignature(CadesSignatureStandard.CadesXL);
            signature.TimeStamping.HashAlgorithm = MiroDor.HashAlgorithm.SHA512;
            byte[] cms = signature.ApplyDigitalSignature(Document);
            Hashtable attributes = Unsigned(cms);

            Assert.Equal(File.ReadAllBytes(Path.Combine(TestPki.Dir, "ca.crl")),
                RevocationValues.GetInstance(Value(attributes, "1.2.840.113549.1.9.16.2.24")).GetCrlVals().Single().GetEncoded());
            Org.BouncyCastle.Asn1.Ocsp.BasicOcspResponse ocsp = RevocationValues.GetInstance(Value(attributes, "1.2.840.113549.1.9.16.2.24")).GetOcspVals().Single();
            Assert.Equal(TestPki.Load("signer").GetSerialNumberString().TrimStart('0'),
                Org.BouncyCastle.Asn1.Ocsp.SingleResponse.GetInstance(ocsp.TbsResponseData.Responses[0]).CertId.SerialNumber.Value.ToString(16).ToUpperInvariant());
            Assert.Equal(new X509Certificate2(Path.Combine(TestPki.Dir, "ca.crt")).RawData,
                CertificateValues.GetInstance(Value(attributes, "1.2.840.113549.1.9.16.2.23")).GetCertificates().Single().GetEncoded());
            // The CAdES-C time-stamp covers the signature value, then the type and values of the signature
            // time-stamp, certificate references and revocation references.
            using (MemoryStream covered = new MemoryStream())
            {
                byte[] signatureValue = CadesTests.OnlySigner(cms).GetSignature();
                covered.Write(signatureValue, 0, signatureValue.Length);
                foreach (string oid in new[] { "1.2.840.113549.1.9.16.2.14", "1.2.840.113549.1.9.16.2.21", "1.2.840.113549.1.9.16.2.22" })
                    foreach (Asn1Encodable part in Asn1Sequence.GetInstance(attributes[new DerObjectIdentifier(oid)]))
                    {
                        byte[] encoded = part.GetEncoded();
                        covered.Write(encoded, 0, encoded.Length);
                    }
                TimeStampToken escToken = Token(cms, "1.2.840.113549.1.9.16.2.25");
                Assert.Equal("2.16.840.1.101.3.4.2.3", escToken.TimeStampInfo.MessageImprintAlgOid);
                Assert.Equal(SHA512.Create().ComputeHash(covered.ToArray()), escToken.TimeStampInfo.GetMessageImprintDigest());
            }
            Assert.Equal(CadesSignatureStandard.CadesXL, new CadesVerify(cms, TestPki.Serial).SignatureStandard);
        }

        [Fact]
        public void CadesAAddsTheArchiveTimeStamp()
        {
            Assert.NotNull(Token(NewSignature(CadesSignatureStandard.CadesA).ApplyDigitalSignature(Document), "1.2.840.113549.1.9.16.2.48"));
        }

        [Fact]
        public void ErrorPathsOfTimeStampAndRevocation()
        {
            CadesSignature notATsa = NewSignature(CadesSignatureStandard.CadesBes);
            notATsa.TimeStamping.ServerUrl = new Uri("http://127.0.0.1:" + TestPki.CrlPort + "/ca.crl");
            Assert.ThrowsAny<Exception>(() => notATsa.ApplyDigitalSignature(Document));

            CadesSignature smallCrl = NewSignature(CadesSignatureStandard.CadesXL, timeStamped: false);
            smallCrl.MaxCrlSize = 10;
            RevocationValues values = RevocationValues.GetInstance(Value(Unsigned(smallCrl.ApplyDigitalSignature(Document)), "1.2.840.113549.1.9.16.2.24"));
            Assert.Equal(new[] { 1, 2 }, Parts(values));

            services.StopRevocation();
            try
            {
                byte[] offline = NewSignature(CadesSignatureStandard.CadesXL, timeStamped: false).ApplyDigitalSignature(Document);
                RevocationValues none = RevocationValues.GetInstance(Value(Unsigned(offline), "1.2.840.113549.1.9.16.2.24"));
                Assert.Equal(new[] { 2 }, Parts(none));
                Assert.True(new CadesVerify(offline, TestPki.Serial).Signatures.Single().SignatureIsValid);
            }
            finally
            {
                services.StartRevocation();
            }
        }

        [Fact]
        public void SignerCommandLineTimeStampsWithTheConfiguredServer()
        {
            string input = TestPki.TempFile("contract.txt", Document);
            string configuration = SignerTests.WriteConfiguration(Path.Combine(Path.GetDirectoryName(input), "tsa.xml"), SignerTests.PfxConfiguration(
                "<TimestampDocument>True</TimestampDocument><TimeStampServerURL>" + services.AuthenticatedTsa + "</TimeStampServerURL>" +
                "<TimeStampRequiresAuthentication>True</TimeStampRequiresAuthentication><TimeStampUserName>tsa</TimeStampUserName><TimeStampServerPassword>secret</TimeStampServerPassword>" +
                "<TimeStampUseNonce>True</TimeStampUseNonce><TimeStampRequiresPolicy>True</TimeStampRequiresPolicy><TimeStampPolicy>1.2.3.4.5</TimeStampPolicy>"));

            Assert.Contains("signed succesfully", SignerTests.RunSigner(Path.GetDirectoryName(input), input, input + ".p7s", configuration));
            byte[] cms = File.ReadAllBytes(input + ".p7s");
            Assert.True(new CadesVerify(cms, TestPki.Serial).Signatures.Single().SignatureIsTimestamped);
            Assert.Equal("1.2.3.4.5", Token(cms).TimeStampInfo.Policy);
        }

        [Fact]
        public void ViewerShowsTheTimeStamp()
        {
            string file = TestPki.TempFile("contract.txt.p7s", NewSignature(CadesSignatureStandard.CadesBes).ApplyDigitalSignature(Document));
            P7SViewer.FormP7SViewer viewer = null;
            Assert.Empty(Dialogs.Answer(() => viewer = new P7SViewer.FormP7SViewer(file)));
            using (viewer)
            {
                Assert.True(SignerWindowTests.Field<System.Windows.Forms.Button>(viewer, "buttonTimeStampInformation").Enabled);
                System.Windows.Forms.ListView details = SignerWindowTests.Field<System.Windows.Forms.ListView>(viewer, "listViewSignedFileProperties");
                Assert.Equal("Test TSA", details.Items.Cast<System.Windows.Forms.ListViewItem>().Single(item => item.Text == "Time Stamp Server").SubItems[1].Text);
                Assert.Contains(details.Items.Cast<System.Windows.Forms.ListViewItem>(), item => item.Text == "Signature Time (From Timestamp)");

                string dialog = Assert.Single(Dialogs.Answer(() => SignerWindowTests.Call(viewer, "buttonTimeStampInformation_Click", null, EventArgs.Empty)));
                Assert.StartsWith("Time Stamp Information: Time: ", dialog);
                Assert.Contains("Time stamp authority: Test TSA", dialog);
                Assert.Contains("Accuracy: 1 s 500 ms 0 µs", dialog);

                string notASignature = TestPki.TempFile("notes.txt.p7s", Document);
                Assert.Single(Dialogs.Answer(() => SignerWindowTests.Call(viewer, "ShowSignedFile", notASignature)));
                Assert.False(SignerWindowTests.Field<System.Windows.Forms.Button>(viewer, "buttonTimeStampInformation").Enabled);
            }
        }
    }
}
