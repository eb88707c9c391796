using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Drawing;

namespace MiroDor.Pdf
{
    /// <summary>
    /// Encryption algorithm. AES is not recommended for usage on all Adobe® Products. Adobe® Acrobat® 5.0 or later should be used
    /// </summary>
    public enum PdfEncryptionAlgorithm
    {
		/// <summary>
		/// Either user or owner password is required
		/// </summary>
		StandardEncryption40BitRC4 = iTextSharp.text.pdf.PdfWriter.STANDARD_ENCRYPTION_40,

		/// <summary>
		/// Either user or owner password is required
		/// </summary>
		StandardEncryption128BitRC4 = iTextSharp.text.pdf.PdfWriter.STANDARD_ENCRYPTION_128,

		/// <summary>
		/// Either user or owner password is required
		/// </summary>
		EnhancedEncryption128BitAES = iTextSharp.text.pdf.PdfWriter.ENCRYPTION_AES_128
	}

    /// <summary>
    /// Restrictions imposed on the PDF user
    /// </summary>
    public enum PdfDocumentRestrictions
    {
		/// <summary>
		/// The user is not allowed to perform activities such as printing, document assembly, copying and filling fields
		/// </summary>
		AllowNone = 0, //Nothing is allowed

		/// <summary>
		/// User is allowed to copy content
		/// </summary>
		AllowContentCopying = PdfWriter.ALLOW_COPY,

		/// <summary>
		/// User is allowed to fill form fields
		/// </summary>
		AllowFillingOfFormFields = PdfWriter.ALLOW_FILL_IN,

		/// <summary>
		/// User is allowed to copy content for accessibility
		/// </summary>
		AllowContentCopyingForAccessibility = PdfWriter.ALLOW_SCREENREADERS,

		/// <summary>
		/// User is allowed to assemble document and insert restictions
		/// </summary>
		AllowDocumentAssembly = PdfWriter.ALLOW_ASSEMBLY,

		/// <summary>
		/// User is allowed to print
		/// </summary>
		AllowPrinting = PdfWriter.ALLOW_PRINTING //4 + 2048
	}

	/// <summary>
	/// Method used to encrypt the PDF document
	/// </summary>
	public enum PdfEncryptionMethod
	{
		/// <summary>
		/// Certificate is required to encrypt PDF (not recommended for usage on all Adobe® Products. Adobe® Acrobat® 5.0 or later should be used)
		/// </summary>
		CertificateSecurity = 0,

		/// <summary>
		/// User or owner password is required to encrypt PDF (supported on all Adobe® Products)
		/// </summary>
		PasswordSecurity,

		/// <summary>
		/// This document cannot be encrypted
		/// </summary>
		NoEncryption,
	}

	/// <summary>
	/// How the signature image and the signature text share the field. The members carry no
	/// explicit values, so they are numbered 0, 1 and 2 in declaration order. Inserting or
	/// reordering a member shifts the numbers of the members after it and changes the meaning of
	/// any value already cast to int or saved as a number.
	/// </summary>
	public enum SignatureImageType
    {
		/// <summary>
		/// Image will only appear as a background, it must accomodate all the texts that will be written in the signature
		/// </summary>
		ImageAsBackground = 0,

		/// <summary>
		/// Image will appear, but an optional text may be written on top of the image.
		/// </summary>
		ImageWithNoText,

		/// <summary>
		/// Image will appear, but the text will only appear outside the image bounds
		/// </summary>
		ImageAndText
	}

	/// <summary>
	/// Position of the signature and its content (text and image, if any)
	/// </summary>
	public enum SignaturePosition
    {
		/// <summary>
		/// Other test will appear next to sign that was inserted into the document, signature will appear on top right corner
		/// </summary>
		TopRight = 0,

		/// <summary>
		/// Other test will appear next to sign that was inserted into the document, signature will appear on top middle
		/// </summary>
		TopMiddle,

		/// <summary>
		/// Other test will appear next to sign that was inserted into the document, signature will appear on top left corner
		/// </summary>
		TopLeft,

		/// <summary>
		/// Other test will appear next to sign that was inserted into the document, signature will appear on bottom right corner
		/// </summary>
		BottomRight,

		/// <summary>
		/// Other test will appear next to sign that was inserted into the document, signature will appear on bottom middle corner
		/// </summary>
		BottomMiddle,

		/// <summary>
		/// Other test will appear next to sign that was inserted into the document, signature will appear on bottom left corner
		/// </summary>
		BottomLeft
	}

	/// <summary>
	/// The twelve text fonts of the PDF standard font set. Each family takes four consecutive
	/// values in the same order: regular, bold, oblique or italic, then bold oblique or bold
	/// italic. So value / 4 gives the family (Helvetica, Courier, Times) and value % 4 gives the
	/// style. For Courier_Bold = 5, 5 / 4 = 1 is Courier and 5 % 4 = 1 is bold. For
	/// Times_BoldItalic = 11, 11 / 4 = 2 is Times and 11 % 4 = 3 is bold italic. The values are
	/// written out, so reordering the members does not change them. A new family has to be added as
	/// a whole block of four at the end, or this pattern breaks.
	/// </summary>
	public enum FontName
    {
		/// <summary>
		/// Helvetica font
		/// </summary>
		Helvetica = 0,

		/// <summary>
		/// Helvetica Bold font
		/// </summary>
		Helvetica_Bold = 1,

		/// <summary>
		/// Helvetica Oblique font
		/// </summary>
		Helvetica_Oblique = 2,

		/// <summary>
		/// Helvetica Bold Oblique font
		/// </summary>
		Helvetica_BoldOblique = 3,

		/// <summary>
		/// Courier font
		/// </summary>
		Courier = 4,

		/// <summary>
		/// Courier Bold font
		/// </summary>
		Courier_Bold = 5,

		/// <summary>
		/// Courier Oblique font
		/// </summary>
		Courier_Oblique = 6,

		/// <summary>
		/// Courier Bold Oblique font
		/// </summary>
		Courier_BoldOblique = 7,

		/// <summary>
		/// Times Roman font
		/// </summary>
		Times_Roman = 8,

		/// <summary>
		/// Times Bold font
		/// </summary>
		Times_Bold = 9,

		/// <summary>
		/// Times Italic font
		/// </summary>
		Times_Italic = 10,

		/// <summary>
		/// Times Bold Italic font
		/// </summary>
		Times_BoldItalic = 11
	}

	/// <summary>
	/// Certify type
	/// </summary>
	public enum CertifyMethod
    {
		/// <summary>
		/// The document is not certified. Signatures may be later added and it may be changed later
		/// </summary>
		NotCertified = PdfSignatureAppearance.NOT_CERTIFIED,

		/// <summary>
		/// No changes are allowed. Signatures may be later added
		/// </summary>
		NoChangesAllowed = PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED,

		/// <summary>
		/// Form Filling is allowed
		/// </summary>
		FormFilling = PdfSignatureAppearance.CERTIFIED_FORM_FILLING,

		/// <summary>
		/// Annotations and Form Filling is allowed
		/// </summary>
		AnnotationsAndFormFilling = PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS
	}

	/// <summary>
	/// Signature type
	/// </summary>
	public enum SignatureType
    { 
		/// <summary>
		/// Digital signature (usually certificate is required and it is the way MiroDor.NET is intended to, but you can pass a null instead for a SignatureType.TimestampSignature)
		/// </summary>
		DigitalSignature = 0,
		
		/// <summary>
		/// Timestamp signature (only timestamp signature with no certificate, useful for example for recipients requiring PDF instead of PKCS#7 timestamping in their jobs queue)
		/// </summary>
		TimestampSignature = 1
	}

	/// <summary>
	/// PDF signature standard. LTV must still be set independetly for embedded validation data and timestamping.
	/// </summary>
	public enum PdfSignatureStandard
    {
		/// <summary>
		/// Self-signed old format (usually does not get green in Adobe Acrobat Reader, but should be suitable in other places)
		/// </summary>
		Default,

		/// <summary>
		/// Standard PAdES-BES signature
		/// </summary>
		Pades,

		/// <summary>
		/// This CAdES type of signature is not implemented.
		/// </summary>
		PadesLT,

		/// <summary>
		/// This CAdES type of signature is not implemented.
		/// </summary>
		PadesLTA
    }

	/// <summary>
	/// Standard signature does not have OCSP/CRL info with it. LTV signature will download CRL and OCSP response: CRL if any specified, and OCSP perhaps
	/// </summary>
	public enum PadesLtvLevel
    {
		/// <summary>
		/// Standard signature. No verification data appended
		/// </summary>
		None,

		/// <summary>
		/// Will append CRL in the signature if CDP detected on the certificate. CAdES-C will be complete here, causing no errors when validating if online check exists.
		/// </summary>
		IncludeCrl,

		/// <summary>
		/// This requires a browser made by Adobe. Adobe browsers does its own magic to check perform a check to find and append CRL/OCSP. This option will append both CRL and OCSP, causing no errors when validating if online check exists. CAdES-C will be complete here.
		/// This option exists because standard only calls for either attribute, so its legitimate to append both. Note that this does not mean anything since CRL is worste, OCSP is better and once any check is set to online it will be checked with local systems before going online.
		/// </summary>
		IncludeCrlAndOcsp
    }

	/// <summary>
	/// Signature field text alingment
	/// </summary>
	public enum TextAlign
    {
		/// <summary>
		/// Text aligned to left
		/// </summary>
		Left = PdfContentByte.ALIGN_LEFT,

		/// <summary>
		/// Text aligned to right
		/// </summary>
		Right = 1,

		/// <summary>
		/// Text aligned to center
		/// </summary>
		Center = 2
	}

	/// <summary>
	/// Signature field text direction
	/// </summary>
	public enum TextDirection
	{
		/// <summary>
		/// Left to right
		/// </summary>
		Normal,

		/// <summary>
		/// Right to left
		/// </summary>
		RightToLeft
	}

	/// <summary>
	/// Where to put the image: under the original document, or over the original document
	/// </summary>
	public enum ImagePosition
	{
		/// <summary>
		/// Under the original document
		/// </summary>
		ImageUnderContent,

		/// <summary>
		/// Over the original document
		/// </summary>
		ImageOverContent
	}
}
