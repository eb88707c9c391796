/*
 * Normalizes a CRL to DER bytes: input that already starts with an ASN.1 SEQUENCE tag passes
 * through, PEM-armored or bare Base64 text is decoded, and any failure returns the original array.
 */
using System;
using System.Text;

namespace MiroDor.Certificates {

    internal static class CrlEncoding {
        private const byte SequenceTag = 0x30;
        private const string PemHeaderStart = "-----BEGIN";
        private const string PemFooterStart = "-----END";
        private const string PemDelimiter = "-----";

        internal static byte[] ToDer(byte[] crl) {
            // Null and empty input is returned as is, and so is input whose first byte is already
            // the DER SEQUENCE tag.
            if (crl == null || crl.Length == 0 || crl[0] == SequenceTag) {
                return crl;
            }
            string text = Encoding.UTF8.GetString(crl).TrimStart('\uFEFF');
            int begin = text.IndexOf(PemHeaderStart, StringComparison.Ordinal);
            if (begin >= 0) {
                // Searching for the header's closing dashes skips its label; if they or the footer
                // are missing, the input is returned undecoded.
                int headerEnd = text.IndexOf(PemDelimiter, begin + PemHeaderStart.Length, StringComparison.Ordinal);
                int footer = headerEnd < 0 ? -1 : text.IndexOf(PemFooterStart, headerEnd + PemDelimiter.Length, StringComparison.Ordinal);
                if (footer < 0) {
                    return crl;
                }
                int bodyStart = headerEnd + PemDelimiter.Length;
                text = text.Substring(bodyStart, footer - bodyStart);
            }
            try {
                byte[] decoded = Convert.FromBase64String(text.Trim());
                return decoded.Length > 0 && decoded[0] == SequenceTag ? decoded : crl;
            }
            catch (FormatException) {
                return crl;
            }
        }
    }
}
