using System;
using System.IO;

namespace P7SSigner
{
    /// <summary>
    /// Fixed names shared by the window and the command line.
    /// </summary>
    static class Txt
    {
        /// <summary>
        /// The configuration the window saves and the command line reads when no file is given.
        /// </summary>
        internal static readonly string defaultConfigurationFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "P7S Signer", "configuration.xml");

        /// <summary>
        /// Where the signing certificate comes from.
        /// </summary>
        internal enum DigitalCertificateLocation
        {
            microsoftStore,
            pfxFile,
            pkcs11
        }
    }
}
