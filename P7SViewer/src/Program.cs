using System;
using System.Windows.Forms;

namespace P7SViewer
{
    static class Program
    {
        /// <summary>
        /// Opens the signed file given as the argument, or an empty window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(args.Length > 0 ? new FormP7SViewer(args[0]) : new FormP7SViewer());
        }
    }
}
