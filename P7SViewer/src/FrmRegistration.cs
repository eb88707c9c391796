/*
 * Shows a modal dialog that collects a name and a key. The Register button runs
 * buttonRegister_Click, which builds a Registration for this product and passes it the trimmed
 * text. A pair that verifies is saved and closes the dialog with OK; one that fails shows an error
 * and keeps the dialog open. Cancel or Escape closes it with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace P7SViewer
{
    /// <summary>
    /// Takes the registration name and key, and stores them only when the key verifies.
    /// </summary>
    public class FrmRegistration : Form
    {
        internal readonly TextBox textBoxName;
        internal readonly TextBox textBoxKey;

        public FrmRegistration()
        {
            Text = "Register P7S Viewer";
            ClientSize = new Size(380, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            textBoxName = new TextBox { Location = new Point(90, 12), Size = new Size(278, 20) };
            textBoxKey = new TextBox { Location = new Point(90, 40), Size = new Size(278, 20) };
            // Register has no DialogResult, so clicking it does not close the form by itself; the
            // handler sets the result only after success.
            Button register = new Button { Text = "Register", Location = new Point(212, 75) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(293, 75) };
            register.Click += buttonRegister_Click;
            Controls.AddRange(new Control[] { new Label { Text = "Name:", Location = new Point(12, 15), AutoSize = true }, textBoxName,
                new Label { Text = "Key:", Location = new Point(12, 43), AutoSize = true }, textBoxKey, register, cancel });
            AcceptButton = register;
            CancelButton = cancel;
        }

        private void buttonRegister_Click(object sender, EventArgs e)
        {
            // The key is checked against this program's product name, so a key issued for the
            // other product fails here. Constructing a Registration also creates the registration
            // file if it is missing.
            Registration registration = new Registration(Application.ProductName, Application.ProductVersion);
            if (!registration.Register(textBoxName.Text.Trim(), textBoxKey.Text.Trim()))
            {
                MessageBox.Show("The registration key is not valid.", StringEN.MessageBoxError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Setting DialogResult on a modal form closes it and returns OK to the ShowDialog
            // caller.
            DialogResult = DialogResult.OK;
        }
    }
}
