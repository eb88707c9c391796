/*
 * Holds the viewer's English interface texts as internal constants, which the compiler inlines
 * wherever they are used. FrmRegistration uses MessageBoxError as an error caption, and TimeStamp
 * falls back to SignerStatusInformationUnknown for a missing authority or accuracy.
 */
namespace P7SViewer
{
    /// <summary>
    /// English texts of the viewer.
    /// </summary>
    static class StringEN
    {
        internal const string MessageBoxError = "Error";
        internal const string MessageBoxWarning = "Warning";
        internal const string MessageBoxInformation = "Information";
        internal const string MessageBoxSaveP7SUnsignedFile = "The unsigned file was saved.";
        internal const string toolStripSelectedFile = "Selected file: ";
        /// <summary>
        /// A file-dialog filter is a list of description|pattern pairs joined by "|", with patterns
        /// inside one pair separated by ";". This one gives two entries: signed files matching
        /// *.p7s or *.p7m, and all files.
        /// </summary>
        internal const string openP7SSignedFileFilter = "Signed files (*.p7s;*.p7m)|*.p7s;*.p7m|All files (*.*)|*.*";
        internal const string openP7SUnsignedFileTitle = "Open a signed file";
        /// <summary>
        /// A single all-files entry in the same pair format, with no extra "|" at the end, which
        /// the dialog would reject as an odd number of parts.
        /// </summary>
        internal const string saveP7SUnsignedFileFilterAll = "All files (*.*)|*.*";
        internal const string saveP7SUnsignedFileFilterFileType = "File type ";
        internal const string saveP7SUnsignedFileTitle = "Save the unsigned file";
        internal const string openUnsignedProgramWarning = "The signed document is a program, which is not opened here. Use Save Unsigned File to keep it.";
        internal const string smimeDialogWarning = "smime.p7s is the signature of an e-mail message: the signed content is the message itself, which this file does not hold.";
        internal const string listViewSignedFilePropertiesIssuer = "Issuer";
        internal const string listViewSignedFilePropertiesSubjectName = "Signed by";
        internal const string listViewSignedFilePropertiesSigningDate = "Signature Time";
        internal const string listViewSignedFilePropertiesTSAServer = "Time Stamp Server";
        internal const string listViewSignedFilePropertiesSigningAlgorithm = "Signing Algorithm";
        internal const string listViewSignedFilePropertiesSignedDocumentName = "Signed Document";
        internal const string listViewSignedFilePropertiesCertificateStatus = "Certificate Status";
        internal const string listViewIntegrityPropertiesCertificateStatus = "Integrity";
        /// <summary>
        /// Shown in place of a value that the signature or time-stamp does not provide, as in
        /// TimeStamp's authority and accuracy lines.
        /// </summary>
        internal const string SignerStatusInformationUnknown = "Unknown";
        internal const string SignerStatusSignatureIsNotTimestamped = "The signature is not time-stamped";
        internal const string SignerStatusCertificateStatusValid = "Signature certificate is valid";
        internal const string messageIntegrityOK = "The signed content was not altered";
    }
}
