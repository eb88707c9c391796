using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MiroDor.Cades;
using P7SSigner;
using Xunit;

namespace Security.Tests
{
    public class SignerWindowTests
    {
        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        internal static void Call(object owner, string name, params object[] args)
        {
            owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        [Fact]
        public void WindowLoadsSavesAndSignsWithTheDefaultConfiguration()
        {
            string configuration = Txt.defaultConfigurationFile;
            string backup = File.Exists(configuration) ? File.ReadAllText(configuration) : null;
            try
            {
                SignerTests.WriteConfiguration(configuration, SignerTests.PfxConfiguration("<DigitalSignatureHashAlgorithm>SHA384</DigitalSignatureHashAlgorithm><SignatureStandard>CMS</SignatureStandard>"));
                byte[] document = Encoding.UTF8.GetBytes("Signed from the window.");
                string input = TestPki.TempFile("window.txt", document);

                using (FrmMain window = new FrmMain())
                {
                    window.Show();
                    Assert.Equal("SHA384", Field<ComboBox>(window, "comboBoxHash").Text);
                    Assert.Equal("PFX file", Field<ComboBox>(window, "comboBoxCertificateLocation").Text);
                    Assert.StartsWith("Current certificate was issued to: Test Signer", Field<Label>(window, "labelCertificateInfo").Text);
                    Assert.DoesNotContain("Certificate Service Provider", Field<Label>(window, "labelCertificateInfo").Text);

                    Field<ComboBox>(window, "comboBoxStandard").Text = "CAdES";
                    Field<CheckBox>(window, "checkBoxDetached").Checked = true;
                    Call(window, "SaveSettings");
                    Field<TextBox>(window, "textBoxSource").Text = input;
                    Field<TextBox>(window, "textBoxDestination").Text = input + ".p7s";
                    Call(window, "buttonSign_Click", null, EventArgs.Empty);
                    Assert.Equal("The file was signed.", Field<Label>(window, "labelStatus").Text);

                    // On the token, then with a PFX file of another certificate: the token must not sign the second time.
                    Environment.SetEnvironmentVariable("SOFTHSM2_CONF", SignerTests.MakeToken());
                    Field<ComboBox>(window, "comboBoxCertificateLocation").Text = "PKCS#11 device";
                    Field<TextBox>(window, "textBoxPkcs11Driver").Text = SignerTests.SoftHsm;
                    Field<TextBox>(window, "textBoxPkcs11Pin").Text = "1234";
                    Field<TextBox>(window, "textBoxPkcs11Certificate").Text = Path.Combine(TestPki.Dir, "signer.cer");
                    Field<TextBox>(window, "textBoxDestination").Text = input + ".token.p7s";
                    Call(window, "buttonSign_Click", null, EventArgs.Empty);
                    Field<ComboBox>(window, "comboBoxCertificateLocation").Text = "PFX file";
                    Field<TextBox>(window, "textBoxPfxFile").Text = TestPki.PfxPath("cosigner");
                    Field<TextBox>(window, "textBoxDestination").Text = input + ".pfx.p7s";
                    Call(window, "buttonSign_Click", null, EventArgs.Empty);
                    Assert.Equal("The file was signed.", Field<Label>(window, "labelStatus").Text);
                }
                Assert.True(new CadesVerify(File.ReadAllBytes(input + ".token.p7s"), document, TestPki.Serial).Signatures.Single().SignatureIsValid);
                CadesSignatureInfo afterToken = new CadesVerify(File.ReadAllBytes(input + ".pfx.p7s"), document, TestPki.Serial).Signatures.Single();
                Assert.Equal("Second Signer", afterToken.SignatureCertificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false));
                Assert.True(afterToken.SignatureIsValid);

                CadesVerify fromWindow = new CadesVerify(File.ReadAllBytes(input + ".p7s"), document, TestPki.Serial);
                Assert.Equal(CadesSignatureStandard.CadesBes, fromWindow.SignatureStandard);
                Assert.True(fromWindow.Signatures.Single().SignatureIsValid);

                Assert.Contains("signed succesfully", SignerTests.RunSigner(null, input, input + ".cli.p7s"));
                CadesVerify fromCommandLine = new CadesVerify(File.ReadAllBytes(input + ".cli.p7s"), document, TestPki.Serial);
                Assert.Equal(CadesSignatureStandard.CadesBes, fromCommandLine.SignatureStandard);
                Assert.Equal("2.16.840.1.101.3.4.2.2", fromCommandLine.Signatures.Single().HashAlgorithm.Value);
            }
            finally
            {
                if (backup != null)
                    File.WriteAllText(configuration, backup);
                else
                    File.Delete(configuration);
            }
        }
    }
}
