/*
 * Holds the signer's settings as public properties with defaults and stores them in XML by
 * reflection. Both methods walk GetType().GetProperties(), so each public property maps to a child
 * element of the same name under the root. SaveConfiguration rebuilds the whole file, while
 * ReadConfiguration overwrites only the properties whose elements it finds. Adding a public
 * property therefore adds a setting, and renaming one drops its saved value on the next read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace P7SSigner
{
    /// <summary>
    /// Signing configuration kept in an XML file: one element per property under
    /// &lt;Configuration&gt;, named as the property.
    /// </summary>
    class Settings
    {
        /// <summary>
        /// The caller's path is used as given for Load and Save; a relative path resolves against
        /// the current directory.
        /// </summary>
        private readonly string configurationFile;

        public Settings(string configurationFile)
        {
            this.configurationFile = configurationFile;
        }

        public Txt.DigitalCertificateLocation CertificateLocation { get; set; } = Txt.DigitalCertificateLocation.pfxFile;
        public string CertificateStore { get; set; } = FrmMain.currentUserCertificateStoreDescription;
        public string MicrosoftStoreDigitalCertificateThumbprint { get; set; } = "";
        public bool UseSmartCardPIN { get; set; }
        public string SmartCardPIN { get; set; } = "";
        public string PFXFileDigitalCertificatePath { get; set; } = "";
        public string PFXDigitalCertificatePassword { get; set; } = "";
        public string PKCS11DriverPath { get; set; } = "";
        public string PKCS11Pin { get; set; } = "";
        public int PKCS11SlotNumber { get; set; }
        public string PKCS11CertificateFile { get; set; } = "";
        public string DigitalSignatureHashAlgorithm { get; set; } = "SHA256";
        public string SignatureStandard { get; set; } = "CAdES";
        public string FileFormat { get; set; } = "p7s";
        public bool IsDetachedSignature { get; set; }
        public bool TimestampDocument { get; set; }
        public string TimeStampServerURL { get; set; } = "";
        public bool TimeStampRequiresAuthentication { get; set; }
        public string TimeStampUserName { get; set; } = "";
        public string TimeStampServerPassword { get; set; } = "";
        public bool TimeStampRequiresPolicy { get; set; }
        public string TimeStampPolicy { get; set; } = "";
        public bool TimeStampUseNonce { get; set; }
        public string TimeStampHashAlgorithm { get; set; } = "SHA256";

        /// <summary>
        /// Reads the configuration file; a setting the file lacks keeps its default.
        /// </summary>
        public void ReadConfiguration()
        {
            XmlDocument document = new XmlDocument();
            document.Load(configurationFile);
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                // The root's indexer returns the first child element with exactly this name, or
                // null. Lookups are therefore case-sensitive, and the root's own name is never
                // checked.
                XmlElement element = document.DocumentElement[property.Name];
                if (element == null)
                    continue;
                // Enums are parsed by member name, so "pkcs11" sets
                // DigitalCertificateLocation.pkcs11. Other types use invariant-culture conversion,
                // so "True" becomes true and "2" becomes slot 2. Text that does not parse throws,
                // and properties already read stay changed.
                property.SetValue(this, property.PropertyType.IsEnum
                    ? Enum.Parse(property.PropertyType, element.InnerText)
                    : Convert.ChangeType(element.InnerText, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Writes every setting to the configuration file, creating its folder when needed.
        /// </summary>
        public void SaveConfiguration()
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("Configuration");
            document.AppendChild(root);
            foreach (PropertyInfo property in GetType().GetProperties())
                root.AppendChild(document.CreateElement(property.Name)).InnerText = Convert.ToString(property.GetValue(this), CultureInfo.InvariantCulture);
            // GetFullPath comes first because a bare file name has an empty directory part, which
            // CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configurationFile)));
            document.Save(configurationFile);
        }
    }
}
