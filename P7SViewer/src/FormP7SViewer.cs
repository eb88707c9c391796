/*
 * Verifies a signed file with CadesVerify and shows each signature's details in one window, and
 * lets the user open or save the unsigned document carried inside it. A path comes in through the
 * constructor or the "..." button and goes to ShowSignedFile, which checks registration, calls
 * ProcessSignedFile to fill the shared cadesVerify field, and lists the signers in the combo box.
 * Selecting a signer calls ShowSigner to fill the property list. The certificate, time stamp, open
 * and save actions all read that same cadesVerify field, mostly by combo box index, and their
 * buttons stay disabled until a load succeeds. Registration is checked again at start-up, on each
 * load and after registering; the result sets the window title and whether the Buy and Register
 * controls are visible.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using MiroDor.Cades;

namespace P7SViewer
{
	/// <summary>
	/// Main window that shows the details of a signed file.
	/// </summary>
	public class FormP7SViewer : System.Windows.Forms.Form
	{	
		/// <summary>
		/// Designer container; Dispose releases the components added to it, such as the image list.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonQuit;
		private System.Windows.Forms.Button buttonSelectSource;
		private System.Windows.Forms.Label inputBox;
		private System.Windows.Forms.Label labelSource;
		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
		private System.Windows.Forms.ComboBox comboBoxSigners;
		private System.Windows.Forms.GroupBox groupBoxSigners;
		private System.Windows.Forms.Label labelSigners;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.Button buttonOpenUnsignedFile;
		private System.Windows.Forms.Button buttonSaveUnsignedFile;
		private System.Windows.Forms.ListView listViewSignedFileProperties;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.Button buttonAbout;
		private System.Windows.Forms.Button buttonShowCertificate;
		private System.Windows.Forms.Button buttonTimeStampInformation;
		private System.Windows.Forms.Button buttonRegister;
		private System.Windows.Forms.LinkLabel linkLabelBuy;

		/// <summary>
		/// Check and handle registration
		/// </summary>
		/// <returns>true if the product can be used</returns>
		private bool checkRegistration()
		{
			// Any failure is rethrown as a plain Exception with a "Registration error: " prefix,
			// so callers get a message they can show as it is.
			try
			{
				bool success = true;
				
				// The default-registered path returns at once and leaves the Buy and Register
				// controls in their designer state, which is hidden.
				if (Registration._IS_DEFAULT_REGISTERED_)
				{
					this.Text = "P7S Viewer - Registered version";
					return success;
				}

				Registration reg = new Registration(
					Application.ProductName,
					Application.ProductVersion);
				
				// A registered copy hides both purchase controls and puts the registered name in
				// the title when that name is not blank.
				if (reg.IsRegistered)
				{
					// Hides button "Buy Now" and "Register Now"
					this.linkLabelBuy.Visible = false;
					this.buttonRegister.Visible = false;

					// Modifies the title of the main window
					if (!string.IsNullOrEmpty(reg.RegisteredTo.Trim()) )
						this.Text = "P7S Viewer - Registered to " + reg.RegisteredTo;
					else 
						this.Text = "P7S Viewer - Registered version";
				}
				else
				{
					this.linkLabelBuy.Visible = true;
					this.buttonRegister.Visible = true;

					// The day count is TimeSpan.Days, which truncates: an expiry 10.5 days away
					// gives "Expires in 10 days".
					if (reg.GetExpirationDate() > DateTime.Now)
						this.Text = "P7S Viewer - Expires in " + (reg.GetExpirationDate().Subtract(DateTime.Now)).Days.ToString() + " days";
					else 
					{
						this.Text = "P7S Viewer - Expired on " + reg.GetExpirationDate().ToShortDateString();
						// Only an expired trial returns false; that makes each caller offer
						// purchase and stop before showing a file.
						success = false;
					}
				}
				return success;
			}
			catch (Exception ex)
			{
				throw new Exception("Registration error: " + ex.Message);
			}
		}

		/// <summary>
		/// Per-user configuration path built under the application's user data folder.
		/// </summary>
		private string _CONFIGURATION_FILE_ = 
			Application.UserAppDataPath + @"\config.xml";

		public FormP7SViewer()
		{
			try
			{				
				InitializeComponent();
				// The form is shown before the registration check, so the new title and any expiry
				// prompt appear over a visible window.
				this.Show();

				// Check and handle registration
				if (!checkRegistration())
				{
					DialogResult res = MessageBox.Show("P7S Viewer is expired. Would you like to purchase the registered version from https://www.vendor.example/p7s-signer/?", "Registration", 
						MessageBoxButtons.YesNo, MessageBoxIcon.Question);

					if (res == DialogResult.Yes)
						Process.Start("https://www.vendor.example/p7s-signer/");
					// When expired, the window stays open but nothing is loaded, and the controls
					// keep their disabled state.
					return;
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show("General error: " + ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);
			}
		}

		public FormP7SViewer(string sourceFile)
		{			
			try 
			{			
				InitializeComponent();
				this.Show();

				// The path is put in the label before the check, so an expired copy still shows
				// which file was requested.
				inputBox.Text = sourceFile;

				// Check and handle registration
				if (!checkRegistration())
				{
					DialogResult res = MessageBox.Show("P7S Viewer is expired. Would you like to purchase the registered version from https://www.vendor.example/p7s-signer/?", "Registration", 
						MessageBoxButtons.YesNo, MessageBoxIcon.Question);

					if (res == DialogResult.Yes)
						Process.Start("https://www.vendor.example/p7s-signer/");
					return;
				}
				
				// Show file
				ShowSignedFile(sourceFile);
			}
			catch(Exception ex)
			{
				MessageBox.Show("General error: " + ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Switches the controls that need a loaded result. The time stamp button is left out
		/// because ShowSigner sets it for each signer.
		/// </summary>
		private void EnableButtons(bool enabled)
		{
			buttonOpenUnsignedFile.Enabled = enabled;
			buttonSaveUnsignedFile.Enabled = enabled;			
			buttonShowCertificate.Enabled = enabled;

			comboBoxSigners.Enabled = enabled;
		}

		#region Private Windows Form Designer stuff
		/// <summary>
		/// Clean up any resources being used
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only managed disposal releases the designer components; the base class then disposes
			// the form itself.
			if (disposing && components != null) 
			{
				components.Dispose();
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// Builds the window's controls from designer settings. The order of the image list keys
		/// fixes the numbers ShowSigner uses for ImageIndex: 2 CLOCK.BMP, 8 algoritm.ico, 17
		/// valid.bmp, 20 accept.png, 22 exclamation.png, 23 key.png, 24 chart_organisation.png, 25
		/// clock.png, 29 script_key.png. Reordering the keys changes the icons shown. CancelButton
		/// makes Escape act like Exit.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormP7SViewer));
			this.buttonQuit = new System.Windows.Forms.Button();
			this.buttonSelectSource = new System.Windows.Forms.Button();
			this.inputBox = new System.Windows.Forms.Label();
			this.labelSource = new System.Windows.Forms.Label();
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.comboBoxSigners = new System.Windows.Forms.ComboBox();
			this.groupBoxSigners = new System.Windows.Forms.GroupBox();
			this.listViewSignedFileProperties = new System.Windows.Forms.ListView();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.labelSigners = new System.Windows.Forms.Label();
			this.buttonTimeStampInformation = new System.Windows.Forms.Button();
			this.buttonShowCertificate = new System.Windows.Forms.Button();
			this.buttonOpenUnsignedFile = new System.Windows.Forms.Button();
			this.buttonSaveUnsignedFile = new System.Windows.Forms.Button();
			this.buttonAbout = new System.Windows.Forms.Button();
			this.buttonRegister = new System.Windows.Forms.Button();
			this.linkLabelBuy = new System.Windows.Forms.LinkLabel();
			this.statusStrip.SuspendLayout();
			this.groupBoxSigners.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonQuit
			// 
			this.buttonQuit.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonQuit.Location = new System.Drawing.Point(408, 329);
			this.buttonQuit.Name = "buttonQuit";
			this.buttonQuit.Size = new System.Drawing.Size(75, 24);
			this.buttonQuit.TabIndex = 6;
			this.buttonQuit.Text = "E&xit";
			this.buttonQuit.UseVisualStyleBackColor = true;
			this.buttonQuit.Click += new System.EventHandler(this.buttonQuit_Click);
			// 
			// buttonSelectSource
			// 
			this.buttonSelectSource.Location = new System.Drawing.Point(19, 24);
			this.buttonSelectSource.Name = "buttonSelectSource";
			this.buttonSelectSource.Size = new System.Drawing.Size(30, 20);
			this.buttonSelectSource.TabIndex = 1;
			this.buttonSelectSource.Tag = "YOUR-MIRODOR-SERIAL-NUMBER";
			this.buttonSelectSource.Text = "...";
			this.buttonSelectSource.UseVisualStyleBackColor = true;
			this.buttonSelectSource.Click += new System.EventHandler(this.buttonSelectSource_Click);
			// 
			// inputBox
			// 
			this.inputBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.inputBox.Location = new System.Drawing.Point(55, 24);
			this.inputBox.Name = "inputBox";
			this.inputBox.Size = new System.Drawing.Size(459, 20);
			this.inputBox.TabIndex = 2;
			this.inputBox.Text = "<no file selected>";
			this.inputBox.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelSource
			// 
			this.labelSource.AutoSize = true;
			this.labelSource.Location = new System.Drawing.Point(16, 7);
			this.labelSource.Name = "labelSource";
			this.labelSource.Size = new System.Drawing.Size(60, 13);
			this.labelSource.TabIndex = 0;
			this.labelSource.Text = "Source file:";
			// 
			// statusStrip
			// 
			this.statusStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
			this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.toolStripStatusLabel});
			this.statusStrip.Location = new System.Drawing.Point(0, 368);
			this.statusStrip.Name = "statusStrip";
			this.statusStrip.Size = new System.Drawing.Size(534, 22);
			this.statusStrip.TabIndex = 6;
			this.statusStrip.Text = "statusStrip1";
			// 
			// toolStripStatusLabel
			// 
			this.toolStripStatusLabel.Name = "toolStripStatusLabel";
			this.toolStripStatusLabel.Size = new System.Drawing.Size(64, 17);
			this.toolStripStatusLabel.Text = "P7S Viewer";
			// 
			// comboBoxSigners
			// 
			this.comboBoxSigners.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxSigners.Enabled = false;
			this.comboBoxSigners.FormattingEnabled = true;
			this.comboBoxSigners.Location = new System.Drawing.Point(72, 21);
			this.comboBoxSigners.Name = "comboBoxSigners";
			this.comboBoxSigners.Size = new System.Drawing.Size(431, 21);
			this.comboBoxSigners.TabIndex = 1;
			this.comboBoxSigners.SelectedIndexChanged += new System.EventHandler(this.comboBoxSigners_SelectedIndexChanged);
			// 
			// groupBoxSigners
			// 
			this.groupBoxSigners.Controls.Add(this.listViewSignedFileProperties);
			this.groupBoxSigners.Controls.Add(this.labelSigners);
			this.groupBoxSigners.Controls.Add(this.comboBoxSigners);
			this.groupBoxSigners.Controls.Add(this.buttonTimeStampInformation);
			this.groupBoxSigners.Controls.Add(this.buttonShowCertificate);
			this.groupBoxSigners.Location = new System.Drawing.Point(12, 50);
			this.groupBoxSigners.Name = "groupBoxSigners";
			this.groupBoxSigners.Size = new System.Drawing.Size(508, 251);
			this.groupBoxSigners.TabIndex = 3;
			this.groupBoxSigners.TabStop = false;
			this.groupBoxSigners.Text = "Details about signed file";
			// 
			// listViewSignedFileProperties
			// 
			this.listViewSignedFileProperties.AutoArrange = false;
			this.listViewSignedFileProperties.BackColor = System.Drawing.Color.White;
			this.listViewSignedFileProperties.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.listViewSignedFileProperties.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.columnHeader2,
				this.columnHeader3});
			this.listViewSignedFileProperties.FullRowSelect = true;
			this.listViewSignedFileProperties.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.listViewSignedFileProperties.Location = new System.Drawing.Point(6, 46);
			this.listViewSignedFileProperties.MultiSelect = false;
			this.listViewSignedFileProperties.Name = "listViewSignedFileProperties";
			this.listViewSignedFileProperties.ShowItemToolTips = true;
			this.listViewSignedFileProperties.Size = new System.Drawing.Size(496, 167);
			this.listViewSignedFileProperties.SmallImageList = this.imageList;
			this.listViewSignedFileProperties.TabIndex = 2;
			this.listViewSignedFileProperties.UseCompatibleStateImageBehavior = false;
			this.listViewSignedFileProperties.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "";
			this.columnHeader2.Width = 230;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "";
			this.columnHeader3.Width = 260;
			// 
			// imageList
			// 
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "Icon_32.ico");
			this.imageList.Images.SetKeyName(1, "Icon_33.ico");
			this.imageList.Images.SetKeyName(2, "CLOCK.BMP");
			this.imageList.Images.SetKeyName(3, "smtp.bmp");
			this.imageList.Images.SetKeyName(4, "soc.gif");
			this.imageList.Images.SetKeyName(5, "functia.ico");
			this.imageList.Images.SetKeyName(6, "ro.jpg");
			this.imageList.Images.SetKeyName(7, "certificate.gif");
			this.imageList.Images.SetKeyName(8, "algoritm.ico");
			this.imageList.Images.SetKeyName(9, "fisier.bmp");
			this.imageList.Images.SetKeyName(10, "ALERTS.BMP");
			this.imageList.Images.SetKeyName(11, "_information.bmp");
			this.imageList.Images.SetKeyName(12, "USER.BMP");
			this.imageList.Images.SetKeyName(13, "USERS.BMP");
			this.imageList.Images.SetKeyName(14, "Icon_40.ico");
			this.imageList.Images.SetKeyName(15, "transports.bmp");
			this.imageList.Images.SetKeyName(16, "Icon_96.ico");
			this.imageList.Images.SetKeyName(17, "valid.bmp");
			this.imageList.Images.SetKeyName(18, "warning.bmp");
			this.imageList.Images.SetKeyName(19, "error.bmp");
			this.imageList.Images.SetKeyName(20, "accept.png");
			this.imageList.Images.SetKeyName(21, "error.png");
			this.imageList.Images.SetKeyName(22, "exclamation.png");
			this.imageList.Images.SetKeyName(23, "key.png");
			this.imageList.Images.SetKeyName(24, "chart_organisation.png");
			this.imageList.Images.SetKeyName(25, "clock.png");
			this.imageList.Images.SetKeyName(26, "pencil_add.png");
			this.imageList.Images.SetKeyName(27, "layout.png");
			this.imageList.Images.SetKeyName(28, "comment.png");
			this.imageList.Images.SetKeyName(29, "script_key.png");
			// 
			// labelSigners
			// 
			this.labelSigners.AutoSize = true;
			this.labelSigners.Location = new System.Drawing.Point(6, 24);
			this.labelSigners.Name = "labelSigners";
			this.labelSigners.Size = new System.Drawing.Size(60, 13);
			this.labelSigners.TabIndex = 0;
			this.labelSigners.Text = "Signatures:";
			// 
			// buttonTimeStampInformation
			// 
			this.buttonTimeStampInformation.Enabled = false;
			this.buttonTimeStampInformation.Location = new System.Drawing.Point(140, 219);
			this.buttonTimeStampInformation.Name = "buttonTimeStampInformation";
			this.buttonTimeStampInformation.Size = new System.Drawing.Size(140, 23);
			this.buttonTimeStampInformation.TabIndex = 4;
			this.buttonTimeStampInformation.Text = "Time Stamp Information";
			this.buttonTimeStampInformation.UseVisualStyleBackColor = true;
			this.buttonTimeStampInformation.Click += new System.EventHandler(this.buttonTimeStampInformation_Click);
			// 
			// buttonShowCertificate
			// 
			this.buttonShowCertificate.Enabled = false;
			this.buttonShowCertificate.Location = new System.Drawing.Point(6, 219);
			this.buttonShowCertificate.Name = "buttonShowCertificate";
			this.buttonShowCertificate.Size = new System.Drawing.Size(128, 23);
			this.buttonShowCertificate.TabIndex = 3;
			this.buttonShowCertificate.Text = "Signature Certificate";
			this.buttonShowCertificate.UseVisualStyleBackColor = true;
			this.buttonShowCertificate.Click += new System.EventHandler(this.buttonShowCertificate_Click);
			// 
			// buttonOpenUnsignedFile
			// 
			this.buttonOpenUnsignedFile.Enabled = false;
			this.buttonOpenUnsignedFile.Location = new System.Drawing.Point(18, 329);
			this.buttonOpenUnsignedFile.Name = "buttonOpenUnsignedFile";
			this.buttonOpenUnsignedFile.Size = new System.Drawing.Size(110, 24);
			this.buttonOpenUnsignedFile.TabIndex = 4;
			this.buttonOpenUnsignedFile.Text = "Open Unsigned File";
			this.buttonOpenUnsignedFile.UseVisualStyleBackColor = true;
			this.buttonOpenUnsignedFile.Click += new System.EventHandler(this.buttonOpenFile_Click);
			// 
			// buttonSaveUnsignedFile
			// 
			this.buttonSaveUnsignedFile.Enabled = false;
			this.buttonSaveUnsignedFile.Location = new System.Drawing.Point(134, 329);
			this.buttonSaveUnsignedFile.Name = "buttonSaveUnsignedFile";
			this.buttonSaveUnsignedFile.Size = new System.Drawing.Size(118, 24);
			this.buttonSaveUnsignedFile.TabIndex = 5;
			this.buttonSaveUnsignedFile.Text = "Save Unsigned File";
			this.buttonSaveUnsignedFile.UseVisualStyleBackColor = true;
			this.buttonSaveUnsignedFile.Click += new System.EventHandler(this.buttonSave_Click);
			// 
			// buttonAbout
			// 
			this.buttonAbout.Location = new System.Drawing.Point(489, 329);
			this.buttonAbout.Name = "buttonAbout";
			this.buttonAbout.Size = new System.Drawing.Size(25, 24);
			this.buttonAbout.TabIndex = 7;
			this.buttonAbout.Text = "?";
			this.buttonAbout.UseVisualStyleBackColor = true;
			this.buttonAbout.Click += new System.EventHandler(this.buttonAbout_Click);
			// 
			// buttonRegister
			// 
			this.buttonRegister.Location = new System.Drawing.Point(309, 329);
			this.buttonRegister.Name = "buttonRegister";
			this.buttonRegister.Size = new System.Drawing.Size(93, 24);
			this.buttonRegister.TabIndex = 10;
			this.buttonRegister.Text = "Register Now";
			this.buttonRegister.UseVisualStyleBackColor = true;
			this.buttonRegister.Visible = false;
			this.buttonRegister.Click += new System.EventHandler(this.buttonRegister_Click);
			// 
			// linkLabelBuy
			// 
			this.linkLabelBuy.AutoSize = true;
			this.linkLabelBuy.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.linkLabelBuy.Location = new System.Drawing.Point(455, 307);
			this.linkLabelBuy.Name = "linkLabelBuy";
			this.linkLabelBuy.Size = new System.Drawing.Size(61, 13);
			this.linkLabelBuy.TabIndex = 9;
			this.linkLabelBuy.TabStop = true;
			this.linkLabelBuy.Text = "Buy Now!";
			this.linkLabelBuy.Visible = false;
			this.linkLabelBuy.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelBuy_LinkClicked);
			// 
			// FormP7SViewer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonQuit;
			this.ClientSize = new System.Drawing.Size(534, 390);
			this.Controls.Add(this.buttonRegister);
			this.Controls.Add(this.linkLabelBuy);
			this.Controls.Add(this.buttonAbout);
			this.Controls.Add(this.buttonSaveUnsignedFile);
			this.Controls.Add(this.buttonOpenUnsignedFile);
			this.Controls.Add(this.groupBoxSigners);
			this.Controls.Add(this.statusStrip);
			this.Controls.Add(this.labelSource);
			this.Controls.Add(this.buttonSelectSource);
			this.Controls.Add(this.inputBox);
			this.Controls.Add(this.buttonQuit);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormP7SViewer";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "P7S Viewer";
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.groupBoxSigners.ResumeLayout(false);
			this.groupBoxSigners.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion		

		#region Form Based Application Functions
		private void buttonAbout_Click(object sender, System.EventArgs e)
		{
			try
			{
				using (AboutBox dlgAboutForm = new AboutBox())
					dlgAboutForm.ShowDialog();
			}
			catch(Exception ex)
			{
				MessageBox.Show("General error: " + ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);
			}
		}

		private void buttonQuit_Click(object sender, System.EventArgs e)
		{
			try 
			{
				// Ends the whole application, not just this form. Any error is ignored.
				Application.Exit();
			}
			catch
			{
			}
		}

		/// <summary>
		/// The central load step. Registration is checked again here, so every path into a file
		/// load, including the "..." button, is gated.
		/// </summary>
		private void ShowSignedFile(string fileName)
		{
			try
			{
				// Check and handle registration
				if (!checkRegistration())
				{
					DialogResult res = MessageBox.Show("P7S Viewer is expired. Would you like to purchase the registered version from https://www.vendor.example/p7s-signer/?", "Registration", 
						MessageBoxButtons.YesNo, MessageBoxIcon.Question);

					if (res == DialogResult.Yes)
						Process.Start("https://www.vendor.example/p7s-signer/");
					return;
				}

				this.Cursor = Cursors.WaitCursor;
				// DoEvents lets the wait cursor and the new label text paint before verification
				// blocks the UI thread.
				Application.DoEvents();

				inputBox.Text = fileName;
				toolStripStatusLabel.Text = StringEN.toolStripSelectedFile + 
					Path.GetFileName(fileName);
				Application.DoEvents();

				// Clear the extraced signers combobox and properties listview
				comboBoxSigners.Items.Clear();
				// Both lists are cleared first so rows from the previous file never mix with the
				// new one.
				listViewSignedFileProperties.Items.Clear();

				ProcessSignedFile(
						inputBox.Text
					);

				// For every signer add to the comobobox
				EnableButtons(true);
				// With no signatures, a single "Unknown" entry keeps SelectedIndex 0 valid. The
				// selection handler then skips ShowSigner because Count is 0, and the per-signer
				// buttons stay off.
				if (cadesVerify.Signatures.Count == 0 )
				{
					comboBoxSigners.Items.Add("Unknown");

					// Disable button
					buttonShowCertificate.Enabled = false;
					buttonTimeStampInformation.Enabled = false;
				}				
				else
				{
					// Entries are added in the same order as cadesVerify.Signatures, so a combo
					// box index also indexes that list.
					foreach (CadesSignatureInfo s in cadesVerify.Signatures)
					{						
						comboBoxSigners.Items.Add(
							s.SignatureCertificate.GetNameInfo(X509NameType.SimpleName, false));
					}
				}

				//select the first signer (index 0)
				comboBoxSigners.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				// A failed load turns off every action that would read cadesVerify.
				EnableButtons(false);
				buttonTimeStampInformation.Enabled = false;
				MessageBox.Show("Digital signature verification error: " + 
					ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);
			}
			finally 
			{
				// The cursor is reset even after an error or an expiry return.
				this.Cursor = Cursors.Arrow;
			}
		}

		private void buttonSelectSource_Click(object sender, System.EventArgs e)
		{
			try
			{
				OpenFileDialog dlgOpenFile = new OpenFileDialog();

				dlgOpenFile.RestoreDirectory = true;
				dlgOpenFile.Multiselect = false;

				dlgOpenFile.Filter = StringEN.openP7SSignedFileFilter;
				dlgOpenFile.Title = StringEN.openP7SUnsignedFileTitle;

				if (dlgOpenFile.ShowDialog() != DialogResult.OK)
					return;

				// A file named smime.p7s only triggers a warning; loading still goes ahead.
				if (Path.GetFileName(dlgOpenFile.FileName) == "smime.p7s")
				{
					MessageBox.Show
						(StringEN.smimeDialogWarning, 
						StringEN.MessageBoxWarning , 
						MessageBoxButtons.OK, 
						MessageBoxIcon.Warning);
				}

				ShowSignedFile(dlgOpenFile.FileName);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);
			}						
			finally 
			{
				// A forced collection after loading; a failure in it is ignored.
				try	{ GC.Collect(); } catch {}
			}
		}		

		/// <summary>
		/// GetKeyAlgorithm gives the certificate's key algorithm as an OID string, and Oid looks up
		/// its friendly name.
		/// </summary>
		private string getSignatureAlgorithmName(X509Certificate2 cert)
		{
			try 
			{
				string s = new System.Security.Cryptography.Oid(cert.GetKeyAlgorithm()).FriendlyName;

				// The friendly name "ECC" is shown as "Elliptic Curves"; every other name is shown
				// unchanged.
				if (s == "ECC")
					return "Elliptic Curves";
				else 
					return s;
			}
			catch
			{
				// If the lookup throws, the raw OID string is shown instead.
				return cert.GetKeyAlgorithm();
			}
		}

		/// <summary>
		/// Fills the property list for one signer in a fixed row order: format, issuer, subject,
		/// signature time, TSA, algorithm, document, certificate status, integrity. The open and
		/// save handlers read the document name from row 6, so this order must be kept.
		/// </summary>
		private void ShowSigner(CadesSignatureInfo signer)
		{
			// Clear signers extra details
			listViewSignedFileProperties.Items.Clear();
			ListViewItem lvi;			

			try
			{				
				// Signature Format
				lvi = listViewSignedFileProperties.Items.Add("Signature Format");				
				lvi.SubItems.Add(cadesVerify.SignatureStandard.ToString());
				lvi.ImageIndex = 8;

				// Issuer name
				lvi = listViewSignedFileProperties.Items.Add(StringEN.listViewSignedFilePropertiesIssuer);
				lvi.SubItems.Add(signer.SignatureCertificate.GetNameInfo(X509NameType.SimpleName, true));
				lvi.ImageIndex = 24;

				// Certificate subject
				lvi = listViewSignedFileProperties.Items.Add(StringEN.listViewSignedFilePropertiesSubjectName);
				lvi.SubItems.Add(signer.SignatureCertificate.GetNameInfo(X509NameType.SimpleName, false));				
				lvi.ImageIndex = 17;

				// Signature time
				try 
				{
					// DateTime.MinValue means no signing time; the row then reads as unknown.
					if (signer.SignatureTime != DateTime.MinValue) 
					{
						// A time-stamped signature shows the time from its time stamp, not the
						// signer's own time.
						if (!signer.SignatureIsTimestamped)
						{
							lvi = listViewSignedFileProperties.Items.Add("Signature Time (Computer Time)");
							lvi.ImageIndex = 25;
							lvi.SubItems.Add(signer.SignatureTime.ToLocalTime().ToString());
						}
						else 
						{
							lvi = listViewSignedFileProperties.Items.Add("Signature Time (From Timestamp)");
							lvi.ImageIndex = 25;
							lvi.SubItems.Add(signer.TimestampInfo.SignatureTime.ToLocalTime().ToString());
						}
					}
					else
					{
						lvi = listViewSignedFileProperties.Items.Add(StringEN.listViewSignedFilePropertiesSigningDate);
						lvi.ImageIndex = 25;
						lvi.SubItems.Add(StringEN.SignerStatusInformationUnknown);
					}
				}
				catch {}

				// TSA server name
				lvi = listViewSignedFileProperties.Items.Add(StringEN.listViewSignedFilePropertiesTSAServer);
				lvi.ImageIndex = 2;				
				// The time stamp dialog is only useful, and only enabled, for a time-stamped
				// signer.
				buttonTimeStampInformation.Enabled = signer.SignatureIsTimestamped;
				
				if (signer.SignatureIsTimestamped )				
					lvi.SubItems.Add(signer.TimestampInfo.TsaCertificate.GetNameInfo(
						X509NameType.SimpleName, false));

				else
					lvi.SubItems.Add(StringEN.SignerStatusSignatureIsNotTimestamped);

				// Signing algorithm
				lvi = listViewSignedFileProperties.Items.Add(StringEN.listViewSignedFilePropertiesSigningAlgorithm);
				// When the hash OID has no friendly name, its dotted value is shown instead, for
				// example "RSA with 2.16.840.1.101.3.4.2.1 hash".
				if (!string.IsNullOrEmpty(signer.HashAlgorithm.FriendlyName ) )
					lvi.SubItems.Add(getSignatureAlgorithmName(signer.SignatureCertificate) + " with " + signer.HashAlgorithm.FriendlyName.ToUpper() + " hash");
				else 
					lvi.SubItems.Add(getSignatureAlgorithmName(signer.SignatureCertificate) + " with " + signer.HashAlgorithm.Value + " hash");

				lvi.ImageIndex = 23;	// key.png

				// Signed document
				lvi = listViewSignedFileProperties.Items.Add(StringEN.listViewSignedFilePropertiesSignedDocumentName);
				lvi.ImageIndex = 29;
				if (!String.IsNullOrEmpty(cadesVerify.DocumentName))
					lvi.SubItems.Add(cadesVerify.DocumentName);
				else 
					lvi.SubItems.Add(StringEN.SignerStatusInformationUnknown);


				// Certificate status
				lvi = listViewSignedFileProperties.Items.Add(StringEN.listViewSignedFilePropertiesCertificateStatus);
				// VerificationType.None is passed, and any status other than CertificateIsValid
				// gets the exclamation row.
				MiroDor.Certificates.CertificateStatus certStatus = MiroDor.Certificates
					.DigitalCertificate.VerifyDigitalCertificate(signer.SignatureCertificate,
					MiroDor.Certificates.VerificationType.None);
				if (certStatus == MiroDor.Certificates.CertificateStatus.CertificateIsValid)
				{
					lvi.SubItems.Add(StringEN.SignerStatusCertificateStatusValid);
					lvi.ImageIndex = 20;
				} 
				else 
				{
					lvi.SubItems.Add("Signature certificate is expired");
					lvi.ImageIndex = 22;	// exclamation.png
				}


				// Verify integrity
				lvi = listViewSignedFileProperties.Items.Add(StringEN.listViewIntegrityPropertiesCertificateStatus);
				// Integrity comes from the library's SignatureIsValid flag for this signer.
				if (signer.SignatureIsValid)
				{
					lvi.SubItems.Add(StringEN.messageIntegrityOK);
					lvi.ImageIndex = 20;
				} 
				else 
				{
					lvi.SubItems.Add("Digital signature is invalid");
					lvi.ImageIndex = 22;	// exclamation.png
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Result of the last successful verification, shared by every handler below. It is
		/// replaced only when CadesVerify's constructor returns.
		/// </summary>
		private MiroDor.Cades.CadesVerify cadesVerify;
		/// <summary>
		/// Verifies the signed file and keeps the result for later use
		/// </summary>
		/// <param name="inputFile">The signed file to verify</param>
		private void ProcessSignedFile(string inputFile)
		{			
			try 
			{
				// This time can be long
				this.Cursor = Cursors.WaitCursor;
				// The button's Tag string is passed to CadesVerify as its second argument,
				// together with the path.
				Application.DoEvents();
					
				// Returns the extraced signers list
				cadesVerify = new CadesVerify(inputFile, 
					(string)buttonSelectSource.Tag);					
			}
			catch
			{				
				// Rethrown unchanged, so ShowSignedFile reports it and disables the buttons.
				throw;
			}
			finally
			{
				this.Cursor = Cursors.Arrow;
			}
		}

		private void buttonShowCertificate_Click(object sender, System.EventArgs e)
		{
			// An empty list means nothing is loaded. The "Unknown" entry never gets here because
			// the button is disabled for it.
			if (comboBoxSigners.Items.Count == 0)
				return;

			try 
			{
				X509Certificate2UI.DisplayCertificate(
					cadesVerify.Signatures[comboBoxSigners.SelectedIndex].SignatureCertificate);
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);
			}
		}		

		/// <summary>
		/// Also fires when ShowSignedFile sets SelectedIndex to 0, which is how the first signer's
		/// details appear.
		/// </summary>
		private void comboBoxSigners_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Show signer details in listView
			try 	
			{
				if (cadesVerify.Signatures.Count > 0)
					ShowSigner(cadesVerify.Signatures[comboBoxSigners.SelectedIndex]);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Show signer error: " + ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);
			}
		}

		private void buttonOpenFile_Click(object sender, System.EventArgs e)
		{			
			try 
			{
				// The default name is the source file's name without its extension, for example
				// "contract.pdf.p7s" gives "contract.pdf". Row 6, the signed document name,
				// replaces it when that row exists.
				string fileName = Path.GetFileNameWithoutExtension(inputBox.Text);
				try { fileName = listViewSignedFileProperties.Items[6].SubItems[1].Text; } catch {}			
				// The name must be free of invalid file-name characters, so it stays a single file
				// inside the temp folder.
				if (!isValidPath(fileName))
					fileName = StringEN.SignerStatusInformationUnknown;

				// The shell would run a program instead of showing it: such a document is only saved.
				if (Array.IndexOf(executableExtensions, Path.GetExtension(fileName.TrimEnd('.', ' ')).ToLowerInvariant()) >= 0)
				{
					MessageBox.Show(StringEN.openUnsignedProgramWarning, StringEN.MessageBoxWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				// GetTempPath ends with a separator, so plain concatenation gives a full file
				// path.
				string fullPath = Path.GetTempPath() + fileName;

				// Write temp file
				File.WriteAllBytes (fullPath, cadesVerify.UnsignedDocument);
				// Opens the written copy with the program associated with its extension.
				Process.Start(fullPath);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Open unsigned file error: " + 
					ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);					
			}
			finally 
			{
				try	{ GC.Collect(); } catch {}
			}
		}

		/// <summary>
		/// Lower-case extensions compared after ToLowerInvariant, so ".EXE" matches too.
		/// </summary>
		private static readonly string[] executableExtensions = { ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".cpl", ".msi", ".msc",
			".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".lnk", ".ps1", ".jar", ".reg" };

		/// <summary>
		/// Returns false if any character is in GetInvalidFileNameChars, which includes directory
		/// separators, or if the loop throws, for example on null.
		/// </summary>
		private bool isValidPath(string path)
		{
			char[] invalidChars;
			try 
			{ 
				invalidChars = Path.GetInvalidFileNameChars(); 

				foreach (char c in path)
				{
					foreach (char invalid in invalidChars)
					{
						if (c.CompareTo(invalid) == 0)
							return false;
					}
				}
				return true;
			}
			catch 
			{
				return false;
			}
		}

		private void buttonSave_Click(object sender, System.EventArgs e)
		{
			try
			{
				SaveFileDialog dlgSaveFile = new SaveFileDialog();

				// Set dlgSaveFile.InitialDirectory
				try { dlgSaveFile.InitialDirectory = Path.GetDirectoryName(inputBox.Text); } 
				catch {}

				dlgSaveFile.AddExtension = true;
				// The same name choice as the open handler: source name, then row 6, then
				// "unknown" if invalid.
				string fileName = Path.GetFileNameWithoutExtension(inputBox.Text);
				try { fileName = listViewSignedFileProperties.Items[6].SubItems[1].Text; } catch {}
				if (!isValidPath(fileName))
					fileName = StringEN.SignerStatusInformationUnknown;

				// With an extension, the filter offers only that type: "contract.pdf" gives a
				// filter ending in "(*.pdf)|*.pdf".
				if ( Path.GetExtension(fileName).Length == 0)
				{
					dlgSaveFile.Filter = StringEN.saveP7SUnsignedFileFilterAll;
				}
				else
				{
					dlgSaveFile.Filter = StringEN.saveP7SUnsignedFileFilterFileType +
						"(*" + Path.GetExtension(fileName) + ")|*" + Path.GetExtension(fileName);
				}
				dlgSaveFile.Title = StringEN.saveP7SUnsignedFileTitle;

				dlgSaveFile.FileName = fileName;
				if (dlgSaveFile.ShowDialog() != DialogResult.OK)
					return;

				// Writes the extracted document bytes, overwriting the chosen file.
				File.WriteAllBytes (dlgSaveFile.FileName, cadesVerify.UnsignedDocument);
				MessageBox.Show(StringEN.MessageBoxSaveP7SUnsignedFile, StringEN.MessageBoxInformation , MessageBoxButtons.OK , MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Save unsigned file error: " + 
					ex.Message, StringEN.MessageBoxError, MessageBoxButtons.OK , MessageBoxIcon.Error);					
			}
			finally 
			{
				try	{ GC.Collect(); } catch {}
			}
		}		

		private void buttonTimeStampInformation_Click(object sender, System.EventArgs e)
		{			
			// Uses the selected signer's TimestampInfo. The button is enabled only when ShowSigner
			// found that signer time-stamped.
			using (TimeStamp tsi = new TimeStamp(cadesVerify.Signatures[comboBoxSigners.SelectedIndex].TimestampInfo))
				tsi.ShowDialog();
		}
		private void linkLabelBuy_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{			
			try 
			{
				// Opens the purchase page through the shell; any failure is ignored.
				Process.Start("https://www.vendor.example/p7s-viewer/");
			}
			catch {}
		}

		private void buttonRegister_Click(object sender, System.EventArgs e)
		{
			// Register
			try
			{
				using (FrmRegistration frmReg = new FrmRegistration())
					frmReg.ShowDialog();

				// Checked again after the dialog so the title and the purchase controls reflect a
				// new registration. The return value is not used here.
				checkRegistration();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message, "Error" , MessageBoxButtons.OK , MessageBoxIcon.Error);
			}
		}
		#endregion		
	}
}
