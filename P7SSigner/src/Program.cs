/*
 * Starts the program in one of two modes. With no arguments it runs the FrmMain window. With
 * arguments it works as a console tool: it attaches to the parent console or opens one, checks the
 * arguments and registration, builds the signer with Helper.BuildSignatureObject, and signs either
 * one file or every file directly inside a folder. Errors are printed to the console rather than
 * shown in a dialog.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace P7SSigner
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        /// <summary>
        /// Writes a blank line, then sends an Enter keystroke to the active window. Any failure is
        /// ignored.
        /// </summary>
        static void ConsoleNewLine()
        {
            try
            {
                Console.WriteLine(Environment.NewLine);
                SendKeys.SendWait("{ENTER}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true in three cases: the default-registered flag is set, the registration
        /// reports itself registered, or its expiration date is still in the future. An expiration
        /// date of tomorrow, for example, counts as registered.
        /// </summary>
        internal static bool IsRegistered()
        {
            if (Registration._IS_DEFAULT_REGISTERED_)
            {
                return true;
            }
            Registration registration = new Registration(Application.ProductName, Application.ProductVersion);

            if (registration.IsRegistered)
            {
                return true;
            }
            if (registration.GetExpirationDate() > DateTime.Now)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            //Determine whether sign application was run via command line with parameters
            if (args.Length > 0)
            {
                /*
                 * First command line option should be input file path, folder path
                 * Second command line option should be output file path, folder path
                 * Third command line option should be XML configuration file path
                 * Windows Forms application does not open opening console window - thats is why following
                 * methods are used to create console output and flush output
                 */
                try
                {               

                    // When there is no parent console to attach to, a new console window is
                    // allocated so the output has somewhere to go.
                    if (!AttachConsole(-1))
                    {
                        // No parent process console, create a new one

                        AllocConsole();
                    }

                    Console.WriteLine(Environment.NewLine);

                    if ((args.Length != 2) && (args.Length !=3))
                    {
                        Console.WriteLine("Command line options: P7S Signer.exe <source file | folder> <destination file | folder> [<XML configuration file>]");
                        ConsoleNewLine();
                        return;
                    }

                    // The first argument can be either an existing file or an existing folder;
                    // anything else ends the run here.
                    if ((!File.Exists(args[0])) && (!System.IO.Directory.Exists(args[0])))
                    {
                        Console.WriteLine("Input file or folder not exists.");
                        ConsoleNewLine();
                        return;
                    }

                    if (File.Exists(args[0]))
                    {
                        try
                        {
                            // GetFullPath only checks that the path is well formed. It does not
                            // check that the destination folder exists; a missing folder shows up
                            // later as a write error.
                            System.IO.Path.GetFullPath(args[1]);
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine("Output file path is invalid: " + exception.Message);
                            ConsoleNewLine();
                            return;
                        }
                    }

                    // When signing a folder, the destination must already be an existing folder.
                    if ((Directory.Exists(args[0])) && (!Directory.Exists(args[1])))
                    {
                        Console.WriteLine("Output folder not exists.");
                        ConsoleNewLine();
                        return;
                    }

                    if ((args.Length ==3) && (!File.Exists(args[2])))
                    {
                        Console.WriteLine("Specified configuration file not exists.");
                        ConsoleNewLine();
                        return;
                    }

                    if (!IsRegistered())
                    {
                        Console.WriteLine("P7S Signer is not registered.");
                        ConsoleNewLine();
                        return;
                    }

                    string configurationFile = Txt.defaultConfigurationFile;

                    // A third argument replaces the default configuration file; its existence was
                    // checked above.
                    if ((args.Length == 3) && (File.Exists(args[2])))
                    {
                        configurationFile = args[2];
                    }

                
                    //Build abstract signature object
                    MiroDor.Cades.CadesSignature signature = Helper.BuildSignatureObject(configurationFile);

                    //Sign single file
                    if (File.Exists(args[0]))
                    {
                        try
                        {
                            // The signature is written to exactly the path given, overwriting any
                            // existing file there.
                            File.WriteAllBytes(args[1], signature.ApplyDigitalSignature(args[0]));
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine("An error has occured : " + exception.Message);
                            ConsoleNewLine();
                            return;
                        }
                     Console.WriteLine("The file was digitally signed succesfully.");
                    }

                    //Sign all files in the specified folder
                    if (Directory.Exists(args[0]))
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(args[0]);
                        // Only files directly in the folder are listed; subfolders are not signed.
                        FileInfo[] filesInFolder = directoryInfo.GetFiles("*.*");
                        foreach (FileInfo f in filesInFolder)
                        {
                            try
                            {
                               // Output name is the original name plus the configured extension,
                               // so "a.pdf" becomes "a.pdf.p7s".
                               File.WriteAllBytes(Path.Combine(args[1], f.Name + "." + Helper.signatureFormatExtension), signature.ApplyDigitalSignature(Path.Combine(args[0], f.Name)));
                            }
                            catch (Exception exception)
                            {
                                Console.WriteLine("An error has occured : " + exception.Message + " File name: " + f.Name);
                                ConsoleNewLine();
                                // The first failing file stops the loop. Outputs already written
                                // for earlier files are left in place.
                                return;
                            }
                        }
                        Console.WriteLine("The files available on the source folder was digitally signed succesfully.");
                    }
                    ConsoleNewLine();
                }
                catch (Exception exception)
                {
                    Console.WriteLine("An error has occured : " + exception.Message);
                    ConsoleNewLine();

                }
            }
            else //Normal application (forms) call without command line parameters
            {
                // With no arguments, the visual-style and text-rendering defaults are set before
                // the main form starts.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);                
                Application.Run(new FrmMain());
            }



        }
    }
}
