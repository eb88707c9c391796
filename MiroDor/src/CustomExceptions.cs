/*
 * Keeps the message texts of the library's exceptions as internal string constants, so that each
 * message is worded in one place and callers in the assembly refer to it by name.
 */
namespace MiroDor
{
    /// <summary>
    /// Messages of the exceptions the library throws.
    /// </summary>
    internal static class CustomExceptions
    {
        internal const string DigitalCertificateIsNotSet = "Digital signature certificate is not set.";
        /// <summary>
        /// Unlike the others, this text ends in a space, so any text joined after it is already
        /// separated.
        /// </summary>
        internal const string InvalidTimeStampingResponse = "Invalid time stamping response. ";
        internal const string XMLSignatureNoDigitalSignatures = "The XML document has no digital signature.";
        internal const string XMLSignatureMoreThanOneSignature = "The XML document has more than one digital signature.";
        internal const string XMLNoMoreOneDigitalSignature = "The XML document is already signed; only one digital signature is allowed.";
        internal const string XMLSigningAlgorithmNotSupported = "The key algorithm of the certificate is not supported for XML signatures (use RSA or DSA).";
    }
}
