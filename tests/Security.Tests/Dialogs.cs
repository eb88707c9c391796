using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Security.Tests
{
    /// <summary>
    /// Runs an action that opens modal dialogs and answers each topmost dialog from a timer:
    /// handle gets it first, and a dialog it does not take is closed. Returns each dialog's
    /// title and text.
    /// </summary>
    internal static class Dialogs
    {
        internal static List<string> Answer(Action action, Func<Form, bool> handle = null)
        {
            List<string> seen = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            Timer timer = new Timer { Interval = 150 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && form.Visible);
                if (dialog == null)
                    return;
                bool first = answered.Add(dialog);
                if (first)
                    seen.Add(dialog.Text + ": " + Describe(dialog));
                // Answered outside the tick: a dialog that the answer opens needs the timer again.
                dialog.BeginInvoke(new Action(() =>
                {
                    if (first && handle != null && handle(dialog))
                        return;
                    // A message box is answered with its last button (OK, or No).
                    Button last = dialog.Controls.OfType<Button>().LastOrDefault();
                    if (dialog.GetType().Name.Contains("MessageBox") && last != null)
                        last.PerformClick();
                    else
                        dialog.Close();
                }));
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
            }
            return seen;
        }

        private static string Describe(Control control)
        {
            FieldInfo message = control.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            string text = message != null ? (string)message.GetValue(control) : control is Form ? "" : control.Text;
            return string.Join(" ", new[] { text }.Concat(control.Controls.Cast<Control>().Select(Describe)).Where(t => !string.IsNullOrEmpty(t)));
        }
    }
}
