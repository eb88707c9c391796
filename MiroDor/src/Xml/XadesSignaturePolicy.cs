/*
 * Turns the caller's signature policy inputs into a fixed, normalized value for the signed
 * properties. The identifier is trimmed; any OID form becomes a "urn:oid:" URN with
 * IdentifierIsOid set, while any other string is kept as a URI. The digest algorithm name is
 * mapped to an XML signature digest URI, and the policy hash is copied.
 * XadesSignedXml.CreateSignaturePolicyIdentifier reads these properties to write the policy
 * element.
 */
using System;
using System.Text.RegularExpressions;

namespace MiroDor.Xml
{
    /// <summary>
    /// The signature policy declared in the signed properties
    /// (ETSI EN 319 132-1, SignaturePolicyIdentifier): the policy identifier
    /// (an OID as URN or a URI identifier), the digest of the policy document and an optional
    /// policy URI.
    /// </summary>
    internal sealed class XadesSignaturePolicy
    {
        /// <summary>Prefix of the canonical representation of an OID identifier.</summary>
        private const string OidUrnPrefix = "urn:oid:";

        /// <summary>
        /// The private constructor forces construction through Create, which enforces the
        /// identifier and hash rules.
        /// </summary>
        private XadesSignaturePolicy()
        {
        }

        internal string Identifier { get; private set; }

        internal bool IdentifierIsOid { get; private set; }

        internal string DigestMethodUri { get; private set; }

        internal byte[] DigestValue { get; private set; }

        internal string Url { get; private set; }

        internal static XadesSignaturePolicy Create(
            string policyIdentifier, byte[] policyHash,
            string policyDigestAlgorithm, string policyUrl)
        {
            // An empty identifier means no policy at all, even when a hash is given.
            if (string.IsNullOrEmpty(policyIdentifier))
            {
                return null;
            }
            if (policyHash == null || policyHash.Length == 0)
            {
                throw new ArgumentException(
                    "The hash of the signature policy document is required.", "policyHash");
            }

            XadesSignaturePolicy policy = new XadesSignaturePolicy();

            string id = policyIdentifier.Trim();
            // The prefix is matched case-insensitively and rewritten in lower case. For example,
            // "URN:OID:1.2.3" becomes "urn:oid:1.2.3", with the arcs kept as written.
            if (id.StartsWith(OidUrnPrefix, StringComparison.OrdinalIgnoreCase))
            {
                policy.Identifier = OidUrnPrefix + id.Substring(OidUrnPrefix.Length);
                policy.IdentifierIsOid = true;
            }
            else if (Regex.IsMatch(id, @"^[0-2](\.\d+)+$"))
            {
                // a plain OID ("1.3.6.1.…") is turned into its URN representation
                policy.Identifier = OidUrnPrefix + id;
                policy.IdentifierIsOid = true;
            }
            else
            {
                // URI identifiers are used as is (e.g. eIDAS policy URLs)
                policy.Identifier = id;
            }

            policy.DigestMethodUri = GetDigestMethodUri(policyDigestAlgorithm);
            // The clone keeps later changes to the caller's array from altering the stored digest.
            policy.DigestValue = (byte[])policyHash.Clone();
            // An empty URL is stored as null, so no SPURI qualifier is written for it.
            policy.Url = string.IsNullOrEmpty(policyUrl) ? null : policyUrl;
            return policy;
        }

        private static string GetDigestMethodUri(string algorithm)
        {
            // Input is trimmed, upper-cased and stripped of hyphens before matching, so " sha-256
            // " becomes "SHA256". The same step turns "xmldsig-more" into "XMLDSIGMORE", which is
            // why that URI label has no hyphen. A null algorithm becomes empty and reaches the
            // default throw.
            string normalized = (algorithm ?? string.Empty).Trim().ToUpperInvariant().Replace("-", string.Empty);
            switch (normalized)
            {
                case "1.3.14.3.2.26":
                case "SHA1":
                case "HTTP://WWW.W3.ORG/2000/09/XMLDSIG#SHA1":
                    return "http://www.w3.org/2000/09/xmldsig#sha1";
                case "2.16.840.1.101.3.4.2.1":
                case "SHA256":
                case "HTTP://WWW.W3.ORG/2001/04/XMLENC#SHA256":
                    return "http://www.w3.org/2001/04/xmlenc#sha256";
                case "2.16.840.1.101.3.4.2.2":
                case "SHA384":
                case "HTTP://WWW.W3.ORG/2001/04/XMLDSIGMORE#SHA384":
                    return "http://www.w3.org/2001/04/xmldsig-more#sha384";
                case "2.16.840.1.101.3.4.2.3":
                case "SHA512":
                case "HTTP://WWW.W3.ORG/2001/04/XMLENC#SHA512":
                    return "http://www.w3.org/2001/04/xmlenc#sha512";
                default:
                    throw new ArgumentException(
                        "Unsupported signature policy digest algorithm: " + algorithm +
                        " (use SHA1, SHA256, SHA384 or SHA512).", "policyDigestAlgorithm");
            }
        }
    }
}
