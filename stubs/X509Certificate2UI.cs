// Stand-in for System.Security's X509Certificate2UI.DisplayCertificate, which Mono does not
// implement: a plain dialog with the certificate's subject, issuer, serial number, validity and
// thumbprint. P7S Viewer references this assembly instead of System.Security.
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            // Shows only a read-only text summary, unlike .NET's DisplayCertificate, which opens
            // the Windows certificate dialog with its details and certification path.
            using (Form dialog = new Form())
            {
                dialog.Text = "Certificate";
                dialog.ClientSize = new Size(460, 190);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = dialog.MaximizeBox = false;
                TextBox details = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    Location = new Point(10, 10),
                    Size = new Size(440, 135),
                    Text = "Subject: " + certificate.Subject + "\r\nIssuer: " + certificate.Issuer + "\r\nSerial number: " + certificate.SerialNumber +
                        "\r\nValid from: " + certificate.NotBefore + "\r\nValid to: " + certificate.NotAfter + "\r\nThumbprint: " + certificate.Thumbprint
                };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(375, 155) };
                dialog.Controls.Add(details);
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                dialog.ShowDialog();
            }
        }
    }
}
