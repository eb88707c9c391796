using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using iTextSharp;
using iTextSharp.text.xml;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace MiroDor.Pdf
{
    /// <summary>
    /// Holds one loaded document at a time, and each LoadPdfDocument call replaces the previous
    /// reader.
    /// </summary>
    public class PdfEncrypt
    {
        //PdfReader that loads PDF document 
        PdfReader reader;
        /// <summary>
        /// PDF document password
        /// </summary>
        public String LoadedDocumentPassword { get; set; }

        /// <summary>
        /// Certificate used to initialize PDF encryption
        /// </summary>
        public X509Certificate2 EncryptionCertificate { get; set; }

        /// <summary>
        /// User Password of PDF Document
        /// 1. The user password; can be an empty string; if this is an empty string the document will open without asking for a password.
        /// 2. The owner password; can be an empty string; if this is an empty string the owner password will be set to a random value; this since it is often desired to exclusively use certificate based encryption.
        /// </summary>
        public String UserPassword { get; set; }

        /// <summary>
        /// Owner Password of PDF Document
        /// The owner password; can be an empty string; if this is an empty string the owner password will be set to a random value; this since it is often desired to exclusively use certificate based encryption.
        /// </summary>
        public String OwnerPassword { get; set; }

        /// <summary>
        /// Encryption Algorithm used in PDF document
        /// </summary>
        public PdfEncryptionAlgorithm EncryptionAlgorithm { get; set; }

        /// <summary>
        /// Document Restrictions that are forced on PDF
        /// </summary>
        public PdfDocumentRestrictions DocumentRestrictions { get; set; }

        /// <summary>
        /// PDF encryption type/method
        /// </summary>
        public PdfEncryptionMethod EncryptionMethod { get; set; }

        /// <summary>
        /// The defaults are no encryption method, 128-bit AES as the algorithm and AllowNone as the
        /// restrictions.
        /// </summary>
        public PdfEncrypt()
        {
            //Default
            this.EncryptionMethod = PdfEncryptionMethod.NoEncryption;
            this.EncryptionAlgorithm = PdfEncryptionAlgorithm.EnhancedEncryption128BitAES;
            this.DocumentRestrictions = PdfDocumentRestrictions.AllowNone;
        }

        /// <summary>
        /// Load PDF Document from byte array and if required a password in LoadedDocumentPassword of type string
        /// </summary>
        /// <param name="pdfArray">Input PDF document</param>
        public void LoadPdfDocument(byte[] pdfArray)
        {
            // A null LoadedDocumentPassword opens the document without a password, but an empty
            // string is still passed as an empty byte array. The password is converted to ASCII
            // bytes, so characters outside ASCII become '?'.
            try
            {
                // Makes code-page encodings available on .NET 8, which ships only a few by
                // default, so any code-page encoding requested while parsing can be found. Only
                // this overload registers the provider.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                //Check to see if load PdfDocument has document password 
                if (this.LoadedDocumentPassword == null)
                    this.reader = new PdfReader(pdfArray);
                else
                {
                    //If it has a password we convert it to a Bytearray
                    ASCIIEncoding encoding = new ASCIIEncoding();
                    //Create reader so we can encrypt 
                    this.reader = new PdfReader(pdfArray, encoding.GetBytes(this.LoadedDocumentPassword));
                }
            }
            catch
            {
                // Failures, such as a wrong password, reach the caller unchanged. The reader field
                // is assigned only on success, so the previous reader stays in place.
                throw;
            }
        }

        /// <summary>
        /// Load PDF Document and if required a password in LoadedDocumentPassword
        /// </summary>
        /// <param name="PdfFile">Input PDF document</param>
        public void LoadPdfDocument(string PdfFile)
        {
            // A missing file raises FileNotFoundException before any reader is created. The
            // password follows the same rules as in the byte-array overload.
            try
            {
                //Check that the PDF file exists
                //If not throw an exception to let the user know 
                if (!System.IO.File.Exists(PdfFile))
                    throw new System.IO.FileNotFoundException();

                //Check to see if load PdfDocument has document password 
                if (this.LoadedDocumentPassword == null)
                    this.reader = new PdfReader(PdfFile);
                else
                {
                    //If it has a password we convert it to a Bytearray
                    ASCIIEncoding encoding = new ASCIIEncoding();
                    //Create reader so we can encrypt 
                    this.reader = new PdfReader(PdfFile, encoding.GetBytes(this.LoadedDocumentPassword));
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Load PDF document from online/remote resource and if required a
        /// password in LoadedDocumentPassword
        /// </summary>
        /// <param name="PdfUrl">Uri of the input PDF document</param>
        public void LoadPdfDocument(Uri PdfUrl)
        {
            // The reader fetches the document from the address itself, and the password follows
            // the same rules as in the byte-array overload.
            try
            {
                //Check to see if load PdfDocument has document password 
                if (this.LoadedDocumentPassword == null)
                    this.reader = new PdfReader(PdfUrl);
                else
                {
                    //If it has a password we convert it to a Bytearray
                    ASCIIEncoding encoding = new ASCIIEncoding();
                    //Create reader so we can encrypt
                    this.reader = new PdfReader(PdfUrl, encoding.GetBytes(this.LoadedDocumentPassword));
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
