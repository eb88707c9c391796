/*
 * Shows a fixed dialog with one label describing a signature's time-stamp: the time in local time,
 * the authority's simple subject name and the accuracy. When the token carries no authority
 * certificate or no accuracy, that line reads "Unknown" instead of throwing. The OK button closes
 * the dialog and also answers Enter.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using MiroDor.Timestamping;

namespace P7SViewer
{
    /// <summary>
    /// Time, authority and accuracy of a signature's time-stamp.
    /// </summary>
    public class TimeStamp : Form
    {
        internal readonly Label labelDetails;

        public TimeStamp(TimestampInfo timestampInfo)
        {
            Text = "Time Stamp Information";
            ClientSize = new Size(380, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            TimestampAccuracy accuracy = timestampInfo.Accuracy;
            labelDetails = new Label
            {
                Location = new Point(12, 12),
                Size = new Size(356, 65),
                Text = "Time: " + timestampInfo.SignatureTime.ToLocalTime() + "\r\nTime stamp authority: " +
                    (timestampInfo.TsaCertificate != null ? timestampInfo.TsaCertificate.GetNameInfo(X509NameType.SimpleName, false) : StringEN.SignerStatusInformationUnknown) +
                    "\r\nAccuracy: " + (accuracy != null ? accuracy.Seconds + " s " + accuracy.Milliseconds + " ms " + accuracy.Microseconds + " µs" : StringEN.SignerStatusInformationUnknown)
            };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(293, 85) };
            Controls.Add(labelDetails);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
