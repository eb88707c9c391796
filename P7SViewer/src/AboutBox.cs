using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace P7SViewer
{
    /// <summary>
    /// Product, version and copyright of the viewer.
    /// </summary>
    public class AboutBox : Form
    {
        internal readonly Label labelProduct;

        public AboutBox()
        {
            object[] copyright = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            Text = "About " + Application.ProductName;
            ClientSize = new Size(320, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            labelProduct = new Label
            {
                Location = new Point(12, 12),
                Size = new Size(296, 55),
                Text = Application.ProductName + "\r\nVersion " + Application.ProductVersion + "\r\n" +
                    (copyright.Length > 0 ? ((AssemblyCopyrightAttribute)copyright[0]).Copyright : "")
            };
            // DialogResult OK closes the dialog on click, and AcceptButton lets Enter do the same.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(233, 75) };
            Controls.Add(labelProduct);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
