using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MiroDor.Cades;
using Xunit;

namespace Security.Tests
{
    public class SignerTests
    {
        private static readonly byte[] Document = Encoding.UTF8.GetBytes("Minutes of the meeting.");
        private static readonly string BinDir = Path.Combine(TestPki.TestsDir, "..", "P7SSigner", "bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");

        internal static string PfxConfiguration(string extra = "")
        {
            return "<CertificateLocation>pfxFile</CertificateLocation><PFXFileDigitalCertificatePath>" + TestPki.PfxPath("signer") +
                "</PFXFileDigitalCertificatePath><PFXDigitalCertificatePassword>test</PFXDigitalCertificatePassword>" + extra;
        }

        internal static string WriteConfiguration(string path, string elements)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<Configuration>" + elements + "</Configuration>");
            return path;
        }

        /// <summary>
        /// Runs P7SSigner.exe with its own application data folder (configHome) and returns what it printed.
        /// </summary>
        internal static string RunSigner(string configHome, params string[] args)
        {
            Dictionary<string, string> environment = new Dictionary<string, string> { { "MONO_IOMAP", "all" } };
            if (configHome != null)
                environment["XDG_CONFIG_HOME"] = configHome;
            string arguments = string.Join(" ", new[] { Path.Combine(BinDir, "P7SSigner.exe") }.Concat(args).Select(a => "\"" + a + "\""));
            return TestPki.Run("mono", arguments, BinDir, environment);
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        private static CadesVerify VerifyOne(string signedFile, bool detached = false)
        {
            CadesVerify verify = detached ? new CadesVerify(File.ReadAllBytes(signedFile), Document, TestPki.Serial) : new CadesVerify(signedFile, TestPki.Serial);
            Assert.Equal("Test Signer", verify.Signatures.Single().SignatureCertificate.GetNameInfo(X509NameType.SimpleName, false));
            Assert.True(verify.Signatures.Single().SignatureIsValid);
            return verify;
        }

        [Fact]
        public void SignsAFileWithTheDefaultOrAGivenConfiguration()
        {
            string home = NewFolder();
            string input = TestPki.TempFile("minutes.txt", Document);
            WriteConfiguration(Path.Combine(home, "P7S Signer", "configuration.xml"), PfxConfiguration("<SignatureStandard>CAdES</SignatureStandard>"));
            string givenConfiguration = WriteConfiguration(Path.Combine(home, "given.xml"),
                PfxConfiguration("<SignatureStandard>CMS</SignatureStandard><IsDetachedSignature>True</IsDetachedSignature><DigitalSignatureHashAlgorithm>SHA512</DigitalSignatureHashAlgorithm>"));

            Assert.Contains("The file was digitally signed succesfully.", RunSigner(home, input, input + ".p7s"));
            CadesVerify fromDefault = VerifyOne(input + ".p7s");
            Assert.Equal(CadesSignatureStandard.CadesBes, fromDefault.SignatureStandard);
            Assert.Equal(Document, fromDefault.UnsignedDocument);

            Assert.Contains("The file was digitally signed succesfully.", RunSigner(home, input, input + ".p7m", givenConfiguration));
            CadesVerify fromGiven = VerifyOne(input + ".p7m", detached: true);
            Assert.Equal(CadesSignatureStandard.Cms, fromGiven.SignatureStandard);
            Assert.Equal("2.16.840.1.101.3.4.2.3", fromGiven.Signatures.Single().HashAlgorithm.Value);
        }

        [Fact]
        public void SignsEveryFileOfAFolder()
        {
            string parent = NewFolder(), source = Path.Combine(parent, "src"), destination = Path.Combine(parent, "dst");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(destination);
            File.WriteAllBytes(Path.Combine(source, "a.txt"), Document);
            File.WriteAllBytes(Path.Combine(source, "b.pdf"), Document);
            WriteConfiguration(Path.Combine(parent, "c.xml"), PfxConfiguration("<FileFormat>P7M</FileFormat>"));

            // Relative paths, run from the folder that holds them, as a user types them.
            var environment = new Dictionary<string, string> { { "MONO_IOMAP", "all" }, { "XDG_CONFIG_HOME", NewFolder() } };
            Assert.Contains("signed succesfully", TestPki.Run("mono", "\"" + Path.Combine(BinDir, "P7SSigner.exe") + "\" src dst c.xml", parent, environment));

            Assert.Equal(new[] { "a.txt.p7m", "b.pdf.p7m" }, Directory.GetFiles(destination).Select(Path.GetFileName).OrderBy(n => n));
            foreach (string file in Directory.GetFiles(destination))
                Assert.Equal(Document, VerifyOne(file).UnsignedDocument);
        }

        [Fact]
        public void SignsWithACertificateFromTheCurrentUserStore()
        {
            string home = NewFolder();
            var environment = new Dictionary<string, string> { { "XDG_CONFIG_HOME", home } };
            TestPki.Run("certmgr", "-importKey -c -p test My " + TestPki.PfxPath("signer"), null, environment);
            TestPki.Run("certmgr", "-add -c -p test My " + TestPki.PfxPath("signer"), null, environment);
            string configuration = WriteConfiguration(Path.Combine(home, "store.xml"), "<CertificateLocation>microsoftStore</CertificateLocation><CertificateStore>Current User</CertificateStore>" +
                "<MicrosoftStoreDigitalCertificateThumbprint>" + TestPki.Load("signer").Thumbprint + "</MicrosoftStoreDigitalCertificateThumbprint>");
            string input = TestPki.TempFile("minutes.txt", Document);

            Assert.Contains("signed succesfully", RunSigner(home, input, input + ".p7s", configuration));
            VerifyOne(input + ".p7s");
        }

        [Fact]
        public void SignsOnAPkcs11Token()
        {
            string softHsmConfiguration = MakeToken();
            string configuration = WriteConfiguration(Path.Combine(NewFolder(), "token.xml"), "<CertificateLocation>pkcs11</CertificateLocation><PKCS11DriverPath>" + SoftHsm +
                "</PKCS11DriverPath><PKCS11Pin>1234</PKCS11Pin><PKCS11SlotNumber>0</PKCS11SlotNumber><PKCS11CertificateFile>" + Path.Combine(TestPki.Dir, "signer.cer") + "</PKCS11CertificateFile>");
            string input = TestPki.TempFile("minutes.txt", Document);
            var environment = new Dictionary<string, string> { { "SOFTHSM2_CONF", softHsmConfiguration }, { "XDG_CONFIG_HOME", NewFolder() } };

            string arguments = "\"" + Path.Combine(BinDir, "P7SSigner.exe") + "\" " + input + " " + input + ".p7s " + configuration;
            Assert.Contains("signed succesfully", TestPki.Run("mono", arguments, BinDir, environment));
            Assert.Equal(CadesSignatureStandard.CadesBes, VerifyOne(input + ".p7s").SignatureStandard);

            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", softHsmConfiguration);
            P7SSigner.Helper.TestPkcs11Connection(SoftHsm, 0, "1234", new X509Certificate2(Path.Combine(TestPki.Dir, "signer.cer")));
            Assert.Equal("Private key of the selected certificate was not found on the device.", Assert.Throws<CryptographicException>(() =>
                P7SSigner.Helper.TestPkcs11Connection(SoftHsm, 0, "1234", new X509Certificate2(Path.Combine(TestPki.Dir, "cosigner.cer")))).Message);
            Assert.Contains("Total number of slots", Assert.Throws<CryptographicException>(() =>
                P7SSigner.Helper.TestPkcs11Connection(SoftHsm, 5, "1234", new X509Certificate2(Path.Combine(TestPki.Dir, "signer.cer")))).Message);
        }

        /// <summary>
        /// A SoftHSM2 token holding the signer's key; returns its softhsm2.conf path.
        /// </summary>
        internal static string MakeToken()
        {
            return TestPki.Run("sh", Path.Combine(TestPki.TestsDir, "data", "make-token.sh") + " " + NewFolder() + " " + Path.Combine(TestPki.Dir, "signer.key")).Trim();
        }

        internal static readonly string SoftHsm = File.Exists("/usr/lib/softhsm/libsofthsm2.so") ? "/usr/lib/softhsm/libsofthsm2.so" : "/usr/lib/x86_64-linux-gnu/softhsm/libsofthsm2.so";

        [Fact]
        public void ReportsUsageErrors()
        {
            string home = NewFolder();
            string input = TestPki.TempFile("minutes.txt", Document);
            string missing = Path.Combine(home, "missing");

            Assert.Contains("Command line options:", RunSigner(home, input));
            Assert.Contains("Input file or folder not exists.", RunSigner(home, missing, input + ".p7s"));
            Assert.Contains("Output folder not exists.", RunSigner(home, home, missing));
            Assert.Contains("Specified configuration file not exists.", RunSigner(home, input, input + ".p7s", missing + ".xml"));
            string noCertificate = WriteConfiguration(Path.Combine(home, "none.xml"), "<CertificateLocation>microsoftStore</CertificateLocation><MicrosoftStoreDigitalCertificateThumbprint>00</MicrosoftStoreDigitalCertificateThumbprint>");
            Assert.Contains("An error has occured : Digital signature certificate is not set.", RunSigner(home, input, input + ".p7s", noCertificate));

            File.WriteAllText(Path.Combine(home, "P7S Signer", "registration.xml"), "<Registration><TrialStart>" + DateTime.Now.AddDays(-31).ToString("o") +
                "</TrialStart><Name>Someone</Name><Key>bm90IGEga2V5</Key></Registration>");
            Assert.Contains("P7S Signer is not registered.", RunSigner(home, input, input + ".p7s", noCertificate));
            Assert.False(File.Exists(input + ".p7s"));
        }
    }
}
