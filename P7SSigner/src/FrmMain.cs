/*
 * Builds a Windows Forms window in code. LoadSettings fills the controls from a Settings object
 * read from Txt.defaultConfigurationFile, and ReadControls copies them back into a new Settings
 * object, which SaveSettings writes out. Store certificates are picked through storeThumbprints,
 * which stays in step with the certificate list. The location list's index is cast to
 * Txt.DigitalCertificateLocation. Signing saves the settings, builds the signature object through
 * Helper and signs one file or every file of a folder; failures show up in labelStatus instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace P7SSigner
{
    /// <summary>
    /// Main window: edits the signing configuration, saves it as the default configuration that
    /// the command line also reads, and signs a file or a folder with it.
    /// </summary>
    public class FrmMain : Form
    {
        /// <summary>
        /// MiroDor serial number handed to the signature object.
        /// </summary>
        public static string doNotsignSignedFiles = "YOUR-MIRODOR-SERIAL-NUMBER";

        /// <summary>
        /// Text of the Current User certificate store; any other store text means Local Machine.
        /// </summary>
        public static string currentUserCertificateStoreDescription = "Current User";

        /// <summary>
        /// Second entry of the store list; ListStoreCertificates opens the LocalMachine store for
        /// any text other than the Current User text.
        /// </summary>
        private const string localMachineCertificateStoreDescription = "Local Machine";
        /// <summary>
        /// Order matters: the index chosen in this list is cast to Txt.DigitalCertificateLocation
        /// in ReadControls and SelectedCertificate and set from it in LoadSettings, so position 0
        /// must be the enum's value 0, and so on.
        /// </summary>
        private static readonly string[] certificateLocations = { "Microsoft store", "PFX file", "PKCS#11 device" };
        /// <summary>
        /// Shared by the signing and time-stamp hash lists; the chosen text is saved in the
        /// settings as it stands.
        /// </summary>
        private static readonly string[] hashAlgorithms = { "SHA1", "SHA256", "SHA384", "SHA512" };

        /// <summary>
        /// Holds the thumbprint of each certificate in comboBoxStoreCertificate at the same index
        /// as its entry, so a selected index can be turned back into a thumbprint.
        /// </summary>
        private readonly List<string> storeThumbprints = new List<string>();
        private TableLayoutPanel layout;
        private TextBox textBoxSource, textBoxDestination, textBoxSmartCardPin, textBoxPfxFile, textBoxPfxPassword;
        private TextBox textBoxPkcs11Driver, textBoxPkcs11Pin, textBoxPkcs11Certificate;
        private TextBox textBoxTimeStampUrl, textBoxTimeStampUser, textBoxTimeStampPassword, textBoxTimeStampPolicy;
        private ComboBox comboBoxCertificateLocation, comboBoxStore, comboBoxStoreCertificate, comboBoxHash, comboBoxStandard, comboBoxFormat, comboBoxTimeStampHash;
        private CheckBox checkBoxSmartCardPin, checkBoxDetached, checkBoxTimeStamp, checkBoxTimeStampAuthentication, checkBoxTimeStampPolicy, checkBoxTimeStampNonce;
        private NumericUpDown numericPkcs11Slot;
        private Label labelCertificateInfo, labelStatus;

        public FrmMain()
        {
            // InitializeComponent has to run first, because LoadSettings writes into the controls
            // and depends on their change handlers, such as the store list refilling the
            // certificate list.
            InitializeComponent();
            LoadSettings();
        }

        /// <summary>
        /// Adds one table row per AddRow call, top to bottom, and attaches the change handlers once
        /// every control exists. A change of store refills the certificate list; a change of
        /// location, of the chosen certificate or of the PFX or PKCS#11 file fields refreshes the
        /// certificate info label.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "P7S Signer";
            ClientSize = new Size(620, 760);
            StartPosition = FormStartPosition.CenterScreen;
            layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoScroll = true, Padding = new Padding(8) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            Controls.Add(layout);

            textBoxSource = AddRow("Source file or folder:", new TextBox(), MakeButton("File...", (s, e) => Browse(textBoxSource, new OpenFileDialog())));
            AddRow("", MakeButton("Folder...", (s, e) => BrowseFolder(textBoxSource)), null);
            textBoxDestination = AddRow("Destination file or folder:", new TextBox(), MakeButton("...", (s, e) => Browse(textBoxDestination, new SaveFileDialog())));
            comboBoxCertificateLocation = AddRow("Certificate location:", MakeList(certificateLocations), null);
            comboBoxStore = AddRow("Certificate store:", MakeList(new[] { currentUserCertificateStoreDescription, localMachineCertificateStoreDescription }), null);
            comboBoxStoreCertificate = AddRow("Certificate:", MakeList(new string[0]), null);
            checkBoxSmartCardPin = AddRow("", new CheckBox { Text = "Use smart card PIN", AutoSize = true }, null);
            textBoxSmartCardPin = AddRow("Smart card PIN:", new TextBox { UseSystemPasswordChar = true }, null);
            textBoxPfxFile = AddRow("PFX file:", new TextBox(), MakeButton("...", (s, e) => Browse(textBoxPfxFile, new OpenFileDialog())));
            textBoxPfxPassword = AddRow("PFX password:", new TextBox { UseSystemPasswordChar = true }, null);
            textBoxPkcs11Driver = AddRow("PKCS#11 driver:", new TextBox(), MakeButton("...", (s, e) => Browse(textBoxPkcs11Driver, new OpenFileDialog())));
            textBoxPkcs11Pin = AddRow("PKCS#11 PIN:", new TextBox { UseSystemPasswordChar = true }, null);
            numericPkcs11Slot = AddRow("PKCS#11 slot:", new NumericUpDown { Maximum = 255 }, null);
            textBoxPkcs11Certificate = AddRow("PKCS#11 certificate file:", new TextBox(), MakeButton("...", (s, e) => Browse(textBoxPkcs11Certificate, new OpenFileDialog())));
            AddRow("", MakeButton("Test PKCS#11 connection", buttonTestPkcs11_Click), null).AutoSize = true;
            comboBoxHash = AddRow("Hash algorithm:", MakeList(hashAlgorithms), null);
            comboBoxStandard = AddRow("Signature standard:", MakeList(new[] { "CMS", "CAdES", "CAdES-C", "CAdES-XL" }), null);
            comboBoxFormat = AddRow("Output format:", MakeList(new[] { "p7s", "p7m" }), null);
            checkBoxDetached = AddRow("", new CheckBox { Text = "Detached signature", AutoSize = true }, null);
            checkBoxTimeStamp = AddRow("", new CheckBox { Text = "Time-stamp the signature", AutoSize = true }, null);
            textBoxTimeStampUrl = AddRow("Time-stamp server URL:", new TextBox(), null);
            checkBoxTimeStampAuthentication = AddRow("", new CheckBox { Text = "Server requires authentication", AutoSize = true }, null);
            textBoxTimeStampUser = AddRow("User name:", new TextBox(), null);
            textBoxTimeStampPassword = AddRow("Password:", new TextBox { UseSystemPasswordChar = true }, null);
            checkBoxTimeStampPolicy = AddRow("", new CheckBox { Text = "Request a policy", AutoSize = true }, null);
            textBoxTimeStampPolicy = AddRow("Policy OID:", new TextBox(), null);
            checkBoxTimeStampNonce = AddRow("", new CheckBox { Text = "Use nonce", AutoSize = true }, null);
            comboBoxTimeStampHash = AddRow("Time-stamp hash algorithm:", MakeList(hashAlgorithms), null);
            labelCertificateInfo = AddRow("", new Label { AutoSize = true, MaximumSize = new Size(400, 0) }, null);
            FlowLayoutPanel buttons = AddRow("", new FlowLayoutPanel { AutoSize = true }, null);
            buttons.Controls.Add(MakeButton("Save", (s, e) => SaveSettings()));
            buttons.Controls.Add(MakeButton("Sign", buttonSign_Click));
            buttons.Controls.Add(MakeButton("Exit", (s, e) => Close()));
            labelStatus = AddRow("", new Label { AutoSize = true, MaximumSize = new Size(400, 0) }, null);

            comboBoxStore.SelectedIndexChanged += (s, e) => ListStoreCertificates();
            comboBoxCertificateLocation.SelectedIndexChanged += (s, e) => ShowCertificateInfo();
            comboBoxStoreCertificate.SelectedIndexChanged += (s, e) => ShowCertificateInfo();
            foreach (Control control in new Control[] { textBoxPfxFile, textBoxPfxPassword, textBoxPkcs11Certificate })
                control.TextChanged += (s, e) => ShowCertificateInfo();
        }

        private T AddRow<T>(string label, T control, Button button) where T : Control
        {
            // RowCount++ yields the old count as the new row's index: the first call gets row 0
            // and leaves RowCount at 1.
            int row = layout.RowCount++;
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            // Anchoring left and right stretches the control across the middle column, the only
            // one sized in percent.
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            layout.Controls.Add(control, 1, row);
            if (button != null)
                layout.Controls.Add(button, 2, row);
            // Returned with its own type, so callers can keep it in a typed field in the same
            // statement.
            return control;
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private static ComboBox MakeList(string[] items)
        {
            // DropDownList stops free typing, so the user can only pick one of the listed items.
            ComboBox list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            list.Items.AddRange(items);
            return list;
        }

        private static void Browse(TextBox target, FileDialog dialog)
        {
            // The text box changes only when the dialog is confirmed; cancelling keeps the
            // previous path.
            if (dialog.ShowDialog() == DialogResult.OK)
                target.Text = dialog.FileName;
        }

        private static void BrowseFolder(TextBox target)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
                target.Text = dialog.SelectedPath;
        }

        private void ListStoreCertificates()
        {
            // Both lists are cleared and refilled together, so index i of storeThumbprints stays
            // the thumbprint of entry i.
            comboBoxStoreCertificate.Items.Clear();
            storeThumbprints.Clear();
            // Always the personal (My) store; it is CurrentUser only when the store text equals
            // the Current User text exactly.
            X509Store store = new X509Store(StoreName.My, comboBoxStore.Text == currentUserCertificateStoreDescription ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    comboBoxStoreCertificate.Items.Add(certificate.GetNameInfo(X509NameType.SimpleName, false) + " (" + certificate.Thumbprint + ")");
                    storeThumbprints.Add(certificate.Thumbprint);
                }
            }
            catch (Exception exception)
            {
                // The error goes to the status label rather than being thrown, and any
                // certificates listed before it stay in the list.
                labelStatus.Text = "Certificate store error: " + exception.Message;
            }
            finally
            {
                // Runs whether opening or listing succeeded or failed.
                store.Close();
            }
        }

        private Settings ReadControls()
        {
            // Math.Max turns the -1 of no chosen location into 0, so it is saved as the enum's
            // first value; with no certificate chosen an empty thumbprint is saved, and lists are
            // saved by their Text.
            Settings settings = new Settings(Txt.defaultConfigurationFile)
            {
                CertificateLocation = (Txt.DigitalCertificateLocation)Math.Max(0, comboBoxCertificateLocation.SelectedIndex),
                CertificateStore = comboBoxStore.Text,
                MicrosoftStoreDigitalCertificateThumbprint = comboBoxStoreCertificate.SelectedIndex >= 0 ? storeThumbprints[comboBoxStoreCertificate.SelectedIndex] : "",
                UseSmartCardPIN = checkBoxSmartCardPin.Checked,
                SmartCardPIN = textBoxSmartCardPin.Text,
                PFXFileDigitalCertificatePath = textBoxPfxFile.Text,
                PFXDigitalCertificatePassword = textBoxPfxPassword.Text,
                PKCS11DriverPath = textBoxPkcs11Driver.Text,
                PKCS11Pin = textBoxPkcs11Pin.Text,
                PKCS11SlotNumber = (int)numericPkcs11Slot.Value,
                PKCS11CertificateFile = textBoxPkcs11Certificate.Text,
                DigitalSignatureHashAlgorithm = comboBoxHash.Text,
                SignatureStandard = comboBoxStandard.Text,
                FileFormat = comboBoxFormat.Text,
                IsDetachedSignature = checkBoxDetached.Checked,
                TimestampDocument = checkBoxTimeStamp.Checked,
                TimeStampServerURL = textBoxTimeStampUrl.Text,
                TimeStampRequiresAuthentication = checkBoxTimeStampAuthentication.Checked,
                TimeStampUserName = textBoxTimeStampUser.Text,
                TimeStampServerPassword = textBoxTimeStampPassword.Text,
                TimeStampRequiresPolicy = checkBoxTimeStampPolicy.Checked,
                TimeStampPolicy = textBoxTimeStampPolicy.Text,
                TimeStampUseNonce = checkBoxTimeStampNonce.Checked,
                TimeStampHashAlgorithm = comboBoxTimeStampHash.Text
            };
            return settings;
        }

        private void LoadSettings()
        {
            Settings settings = new Settings(Txt.defaultConfigurationFile);
            try
            {
                // A missing file is not an error: the controls are then filled from a Settings
                // object that read nothing.
                if (File.Exists(Txt.defaultConfigurationFile))
                    settings.ReadConfiguration();
            }
            catch (Exception exception)
            {
                // The error is shown, but loading goes on with whatever the Settings object holds.
                labelStatus.Text = "The configuration could not be read: " + exception.Message;
            }
            // Setting the store text fires SelectedIndexChanged, which refills storeThumbprints;
            // the next line needs that to find the saved thumbprint, and IndexOf gives -1, no
            // selection, when the thumbprint is not in that store.
            comboBoxStore.Text = settings.CertificateStore;
            comboBoxStoreCertificate.SelectedIndex = storeThumbprints.IndexOf(settings.MicrosoftStoreDigitalCertificateThumbprint);
            checkBoxSmartCardPin.Checked = settings.UseSmartCardPIN;
            textBoxSmartCardPin.Text = settings.SmartCardPIN;
            textBoxPfxFile.Text = settings.PFXFileDigitalCertificatePath;
            textBoxPfxPassword.Text = settings.PFXDigitalCertificatePassword;
            textBoxPkcs11Driver.Text = settings.PKCS11DriverPath;
            textBoxPkcs11Pin.Text = settings.PKCS11Pin;
            numericPkcs11Slot.Value = settings.PKCS11SlotNumber;
            textBoxPkcs11Certificate.Text = settings.PKCS11CertificateFile;
            comboBoxHash.Text = settings.DigitalSignatureHashAlgorithm;
            comboBoxStandard.Text = settings.SignatureStandard;
            comboBoxFormat.Text = settings.FileFormat;
            checkBoxDetached.Checked = settings.IsDetachedSignature;
            checkBoxTimeStamp.Checked = settings.TimestampDocument;
            textBoxTimeStampUrl.Text = settings.TimeStampServerURL;
            checkBoxTimeStampAuthentication.Checked = settings.TimeStampRequiresAuthentication;
            textBoxTimeStampUser.Text = settings.TimeStampUserName;
            textBoxTimeStampPassword.Text = settings.TimeStampServerPassword;
            checkBoxTimeStampPolicy.Checked = settings.TimeStampRequiresPolicy;
            textBoxTimeStampPolicy.Text = settings.TimeStampPolicy;
            checkBoxTimeStampNonce.Checked = settings.TimeStampUseNonce;
            comboBoxTimeStampHash.Text = settings.TimeStampHashAlgorithm;
            // Set last, after every field is filled, so the certificate info shown by its change
            // handler uses the loaded values; the saved location must be an index of
            // certificateLocations.
            comboBoxCertificateLocation.SelectedIndex = (int)settings.CertificateLocation;
        }

        private void SaveSettings()
        {
            try
            {
                // Failure is only reported in the status label, so callers such as
                // buttonSign_Click carry on after a failed save.
                ReadControls().SaveConfiguration();
                labelStatus.Text = "The configuration was saved.";
            }
            catch (Exception exception)
            {
                labelStatus.Text = "The configuration could not be saved: " + exception.Message;
            }
        }

        /// <summary>
        /// The certificate the settings name, or null when it cannot be read.
        /// </summary>
        private X509Certificate2 SelectedCertificate()
        {
            // Any failure, such as a missing file or a wrong PFX password, gives null instead of
            // an exception.
            try
            {
                switch ((Txt.DigitalCertificateLocation)comboBoxCertificateLocation.SelectedIndex)
                {
                    case Txt.DigitalCertificateLocation.microsoftStore:
                        // Looks the certificate up again by the thumbprint stored at the selected
                        // index.
                        return comboBoxStoreCertificate.SelectedIndex < 0 ? null : Helper.GetCertificateFromStore(comboBoxStore.Text, storeThumbprints[comboBoxStoreCertificate.SelectedIndex]);
                    case Txt.DigitalCertificateLocation.pfxFile:
                        return new X509Certificate2(textBoxPfxFile.Text, textBoxPfxPassword.Text);
                    // Covers the PKCS#11 location and also no selection (-1), reading only the
                    // certificate file named for the device.
                    default:
                        return new X509Certificate2(File.ReadAllBytes(textBoxPkcs11Certificate.Text));
                }
            }
            catch
            {
                return null;
            }
        }

        private void ShowCertificateInfo()
        {
            X509Certificate2 certificate = SelectedCertificate();
            // An unreadable certificate blanks the label rather than showing an error.
            labelCertificateInfo.Text = certificate == null ? "" : Helper.getCertificateInfo(certificate, comboBoxCertificateLocation.Text);
        }

        private void buttonTestPkcs11_Click(object sender, EventArgs e)
        {
            try
            {
                // Uses the values now in the controls, not the saved ones; any failure, including
                // an unreadable certificate file, ends up in the status label.
                Helper.TestPkcs11Connection(textBoxPkcs11Driver.Text, (int)numericPkcs11Slot.Value, textBoxPkcs11Pin.Text,
                    new X509Certificate2(File.ReadAllBytes(textBoxPkcs11Certificate.Text)));
                labelStatus.Text = "The PKCS#11 device holds the private key of the certificate.";
            }
            catch (Exception exception)
            {
                labelStatus.Text = "PKCS#11 error: " + exception.Message;
            }
        }

        private void buttonSign_Click(object sender, EventArgs e)
        {
            try
            {
                // Nothing is saved or signed when the program is not registered.
                if (!Program.IsRegistered())
                {
                    labelStatus.Text = "P7S Signer is not registered.";
                    return;
                }
                // The controls are saved first; a failed save is only reported, and signing still
                // goes ahead.
                SaveSettings();
                MiroDor.Cades.CadesSignature signature = Helper.BuildSignatureObject();
                if (Directory.Exists(textBoxSource.Text))
                {
                    // Only files directly in the source folder are signed, not subfolders, each
                    // written into the destination folder as its name plus the extension:
                    // report.pdf becomes report.pdf.p7s when the extension is p7s. The first
                    // failure ends the loop, and files signed before it stay written.
                    foreach (FileInfo file in new DirectoryInfo(textBoxSource.Text).GetFiles())
                        File.WriteAllBytes(Path.Combine(textBoxDestination.Text, file.Name + "." + Helper.signatureFormatExtension), signature.ApplyDigitalSignature(file.FullName));
                    labelStatus.Text = "The files of the source folder were signed.";
                }
                else
                {
                    // Here the destination is a file path, and it receives the whole signature
                    // output.
                    File.WriteAllBytes(textBoxDestination.Text, signature.ApplyDigitalSignature(textBoxSource.Text));
                    labelStatus.Text = "The file was signed.";
                }
            }
            catch (Exception exception)
            {
                // Any failure, from building the signature object to writing a file, ends here as
                // a status message.
                labelStatus.Text = "An error has occured: " + exception.Message;
            }
        }
    }
}
