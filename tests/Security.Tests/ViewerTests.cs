/*
 * Drives the P7S viewer window through its private controls and click handlers to check what it
 * shows for signed files. Each test builds a FormP7SViewer inside Dialogs.Answer, so message boxes
 * raised while the file loads come back as strings in a list. Controls are read by field name
 * through SignerWindowTests.Field, and handlers are invoked through SignerWindowTests.Call.
 * TwoSignerFile signs Document once and then signs that result again with the cosigner key, giving
 * one .p7s file with two signers. Tests that change the TZ variable or the registration file put
 * them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Windows.Forms;
using MiroDor.Cades;
using P7SViewer;
using Xunit;

namespace Security.Tests
{
    public class ViewerTests
    {
        /// <summary>
        /// Content carried by every signed test file; the save and open tests compare the bytes
        /// they write against it.
        /// </summary>
        private static readonly byte[] Document = Encoding.UTF8.GetBytes("Signed twice.");

        private static string TwoSignerFile()
        {
            byte[] first = CadesTests.NewSignature(CadesSignatureStandard.CadesBes).ApplyDigitalSignature(Document);
            // Signing the already signed bytes with the cosigner key gives one file with two
            // signers, which ShowsEachSignerOfAFile expects as Second Signer and Test Signer.
            byte[] both = CadesTests.NewSignature(CadesSignatureStandard.CadesBes, "cosigner").ApplyDigitalSignature(first);
            // The tests expect the viewer to drop the .p7s suffix from this name, showing
            // report.pdf as the signed document and using it as the default name when saving.
            return TestPki.TempFile("report.pdf.p7s", both);
        }

        private static Dictionary<string, string> Details(FormP7SViewer viewer)
        {
            // Maps each row of the properties list from its first column text to its second;
            // ToDictionary throws if two rows share a label.
            return SignerWindowTests.Field<ListView>(viewer, "listViewSignedFileProperties").Items.Cast<ListViewItem>()
                .ToDictionary(item => item.Text, item => item.SubItems[1].Text);
        }

        private static FormP7SViewer Open(string file, List<string> dialogs)
        {
            FormP7SViewer viewer = null;
            // The form is created inside Answer, so the strings Answer returns for dialogs raised
            // during construction are added to the caller's list.
            dialogs.AddRange(Dialogs.Answer(() => viewer = new FormP7SViewer(file)));
            return viewer;
        }

        [Fact]
        public void ShowsEachSignerOfAFile()
        {
            List<string> dialogs = new List<string>();
            using (FormP7SViewer viewer = Open(TwoSignerFile(), dialogs))
            {
                // A valid two-signer file must load without raising any dialog.
                Assert.Empty(dialogs);
                ComboBox signers = SignerWindowTests.Field<ComboBox>(viewer, "comboBoxSigners");
                // Sorting first keeps the check independent of the order in which the viewer lists
                // its signers.
                Assert.Equal(new[] { "Second Signer", "Test Signer" }, signers.Items.Cast<string>().OrderBy(s => s));

                foreach (int index in new[] { 0, 1 })
                {
                    // Changing the selection must refresh the properties for that signer, so the
                    // details are read again on each pass and compared with the selected name.
                    signers.SelectedIndex = index;
                    Dictionary<string, string> details = Details(viewer);
                    Assert.Equal("CadesBes", details["Signature Format"]);
                    Assert.Equal("Test CA", details["Issuer"]);
                    Assert.Equal(signers.Items[index], details["Signed by"]);
                    // Neither signature carries a time stamp, which is also why the time stamp
                    // button is expected to stay disabled below.
                    Assert.Equal("The signature is not time-stamped", details["Time Stamp Server"]);
                    Assert.Equal("RSA with SHA256 hash", details["Signing Algorithm"]);
                    Assert.Equal("report.pdf", details["Signed Document"]);
                    Assert.Equal("Signature certificate is valid", details["Certificate Status"]);
                    Assert.Equal("The signed content was not altered", details["Integrity"]);
                    // Only the key is checked here, because the value depends on the clock at
                    // signing and on the local zone; the time zone test checks the value itself.
                    Assert.Contains("Signature Time (Computer Time)", details.Keys);
                }
                Assert.True(SignerWindowTests.Field<Button>(viewer, "buttonShowCertificate").Enabled);
                Assert.False(SignerWindowTests.Field<Button>(viewer, "buttonTimeStampInformation").Enabled);
            }
        }

        [Fact]
        public void AFileThatIsNotASignatureShowsTheErrorAndKeepsTheButtonsDisabled()
        {
            List<string> dialogs = new List<string>();
            using (FormP7SViewer viewer = Open(TestPki.TempFile("notes.txt.p7s", Document), dialogs))
            {
                // Plain text under a .p7s name cannot be read as a signature, so exactly one error
                // dialog is expected.
                Assert.StartsWith("Error: Digital signature verification error: ", Assert.Single(dialogs));
                // With nothing loaded, none of the four file and signer buttons may be enabled.
                foreach (string button in new[] { "buttonOpenUnsignedFile", "buttonSaveUnsignedFile", "buttonShowCertificate", "buttonTimeStampInformation" })
                    Assert.False(SignerWindowTests.Field<Button>(viewer, button).Enabled);
            }
        }

        [Fact]
        public void SavesAndOpensTheUnsignedFile()
        {
            string signed = TwoSignerFile();
            // Accepting the save dialog unchanged is expected to write next to the signed file,
            // under its name without .p7s.
            string saved = Path.Combine(Path.GetDirectoryName(signed), "report.pdf");
            string opened = Path.Combine(Path.GetTempPath(), "report.pdf");
            // Opening writes the content to the temp folder under the same name; deleting it first
            // ensures the later read sees bytes written by this run.
            File.Delete(opened);
            List<string> dialogs = new List<string>();
            using (FormP7SViewer viewer = Open(signed, dialogs))
            {
                // The callback answers only the dialog titled Save the unsigned file, by clicking
                // its default button; the texts of the dialogs, including the confirmation, are
                // kept.
                dialogs.AddRange(Dialogs.Answer(() => SignerWindowTests.Call(viewer, "buttonSave_Click", null, EventArgs.Empty),
                    dialog => dialog.Text == "Save the unsigned file" && Click(dialog.AcceptButton)));
                // The collected dialog texts serve as the failure message, showing why no file was
                // written.
                Assert.True(File.Exists(saved), string.Join("\n", dialogs));
                Assert.Equal(Document, File.ReadAllBytes(saved));
                Assert.Contains(dialogs, d => d.StartsWith("Information: The unsigned file was saved."));

                dialogs.AddRange(Dialogs.Answer(() => SignerWindowTests.Call(viewer, "buttonOpenFile_Click", null, EventArgs.Empty)));
                Assert.Equal(Document, File.ReadAllBytes(opened));
            }

            // A signed program is not handed to the shell, which would run it.
            string program = Path.Combine(Path.GetTempPath(), "setup.exe");
            // Deleting first means the File.Exists check below proves that this run wrote nothing.
            File.Delete(program);
            // The same two-signer bytes under a setup.exe.p7s name make the signed document look
            // like a program.
            using (FormP7SViewer viewer = Open(TestPki.TempFile("setup.exe.p7s", File.ReadAllBytes(signed)), dialogs))
            {
                string warning = Assert.Single(Dialogs.Answer(() => SignerWindowTests.Call(viewer, "buttonOpenFile_Click", null, EventArgs.Empty)));
                Assert.StartsWith("Warning: The signed document is a program", warning);
                Assert.False(File.Exists(program));
            }
        }

        [Fact]
        public void ShowsTheSigningTimeInTheLocalTimeOfItsDate()
        {
            // Signed in the other daylight saving period than today's, in a zone that has one.
            TimeZoneInfo berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            // Picks 15 January while Berlin is on summer time and 15 July otherwise. For example,
            // in July, 10:00 UTC on 15 January must show as 11:00 and not as 12:00.
            DateTime signed = new DateTime(DateTime.UtcNow.Year, berlin.IsDaylightSavingTime(DateTime.UtcNow) ? 1 : 7, 15, 10, 0, 0, DateTimeKind.Utc);
            SignedCms cms = new SignedCms(new ContentInfo(Document));
            CmsSigner signer = new CmsSigner(TestPki.Load("signer"));
            // Pkcs9SigningTime adds the signing-time attribute that the viewer reads to fill
            // Signature Time.
            signer.SignedAttributes.Add(new Pkcs9SigningTime(signed));
            cms.ComputeSignature(signer);

            // Kept so the finally block can restore it; SetEnvironmentVariable with null removes
            // the variable if it was unset.
            string zone = Environment.GetEnvironmentVariable("TZ");
            try
            {
                Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
                // Drops the cached local zone so later conversions use the zone just set in TZ.
                TimeZoneInfo.ClearCachedData();
                List<string> dialogs = new List<string>();
                using (FormP7SViewer viewer = Open(TestPki.TempFile("report.pdf.p7s", cms.Encode()), dialogs))
                    Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(signed, berlin).ToString(), Details(viewer)["Signature Time (Computer Time)"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                // Clearing again makes later tests see the restored zone rather than Berlin.
                TimeZoneInfo.ClearCachedData();
            }
        }

        /// <summary>
        /// Clicks from inside an Answer callback and returns true, so it can end a condition
        /// chained with &amp;&amp;.
        /// </summary>
        private static bool Click(IButtonControl button)
        {
            button.PerformClick();
            return true;
        }

        [Fact]
        public void ShowsTheCertificateAndTheAboutBox()
        {
            List<string> dialogs = new List<string>();
            using (FormP7SViewer viewer = Open(TwoSignerFile(), dialogs))
            {
                // Selecting the first signer explicitly fixes which name the certificate dialog
                // must show.
                SignerWindowTests.Field<ComboBox>(viewer, "comboBoxSigners").SelectedIndex = 0;
                string selected = SignerWindowTests.Field<ComboBox>(viewer, "comboBoxSigners").Text;
                // Exactly one dialog is expected: the certificate summary, with the subject first.
                string certificate = Assert.Single(Dialogs.Answer(() => SignerWindowTests.Call(viewer, "buttonShowCertificate_Click", null, EventArgs.Empty)));
                Assert.StartsWith("Certificate: Subject: ", certificate);
                Assert.Contains("CN=" + selected, certificate);
                Assert.Contains("Issuer: ", certificate);

                string about = Assert.Single(Dialogs.Answer(() => SignerWindowTests.Call(viewer, "buttonAbout_Click", null, EventArgs.Empty)));
                // The about text must begin with the product name and then a numeric version on
                // its own line, separated by CR LF.
                Assert.Matches(@"^About P7S Viewer: P7S Viewer\r\nVersion [0-9.]+\r\n", about);
            }
        }

        [Fact]
        public void TrialTitleExpiryAndAKeyThatDoesNotVerify()
        {
            // Trial state lives in the current user's application data folder, so its text is
            // saved here and either restored or deleted afterwards.
            string registration = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "P7S Viewer", "registration.xml");
            string backup = File.Exists(registration) ? File.ReadAllText(registration) : null;
            try
            {
                // Without a registration file a new trial begins, shown in the title as 29 days
                // left.
                File.Delete(registration);
                List<string> dialogs = new List<string>();
                using (FormP7SViewer viewer = Open(TwoSignerFile(), dialogs))
                {
                    Assert.Equal("P7S Viewer - Expires in 29 days", viewer.Text);
                    Assert.True(SignerWindowTests.Field<Button>(viewer, "buttonRegister").Visible);
                    Assert.True(SignerWindowTests.Field<LinkLabel>(viewer, "linkLabelBuy").Visible);

                    dialogs.AddRange(Dialogs.Answer(() => SignerWindowTests.Call(viewer, "buttonRegister_Click", null, EventArgs.Empty), dialog =>
                    {
                        // Only the registration form is filled in and accepted; any other dialog
                        // gets false.
                        FrmRegistration form = dialog as FrmRegistration;
                        if (form == null)
                            return false;
                        form.textBoxName.Text = "Someone";
                        form.textBoxKey.Text = Convert.ToBase64String(new byte[256]);
                        return Click(form.AcceptButton);
                    }));
                    // A key that fails verification must be refused with an error, while the
                    // register button and the trial title remain.
                    Assert.Contains(dialogs, d => d.StartsWith("Error: The registration key is not valid."));
                    Assert.True(SignerWindowTests.Field<Button>(viewer, "buttonRegister").Visible);
                    Assert.StartsWith("P7S Viewer - Expires in", viewer.Text);
                }

                DateTime started = DateTime.Now.AddDays(-31);
                // A trial that started 31 days ago is past its 30 days; for example, a start on 1
                // March shows Expired on 31 March. The "o" format writes a round-trip date that
                // can be parsed back.
                File.WriteAllText(registration, "<Registration><TrialStart>" + started.ToString("o") + "</TrialStart><Name /><Key /></Registration>");
                dialogs.Clear();
                using (FormP7SViewer viewer = Open(TwoSignerFile(), dialogs))
                {
                    Assert.Equal("P7S Viewer - Expired on " + started.AddDays(30).ToShortDateString(), viewer.Text);
                    // An expired trial asks once whether to purchase and loads no signers.
                    Assert.StartsWith("Registration: P7S Viewer is expired. Would you like to purchase", Assert.Single(dialogs));
                    Assert.Empty(SignerWindowTests.Field<ComboBox>(viewer, "comboBoxSigners").Items);
                }
            }
            finally
            {
                // Restores the saved text, or removes the file this test created if there was none
                // before.
                if (backup != null)
                    File.WriteAllText(registration, backup);
                else
                    File.Delete(registration);
            }
        }
    }
}
