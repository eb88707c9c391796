/*
 * Verifies XML signatures through SignedXml, with adjustments for exclusive canonicalization. The
 * constructor picks the context element given to the base class and records which same-document
 * reference IDs are signed only under exclusive canonicalization. GetIdElement, which SignedXml
 * calls when resolving "#id" references, then hands back a detached copy for those IDs instead of
 * the element in the document.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography.Xml;

namespace MiroDor.Xml {

    internal sealed class XmlSignatureVerifier : SignedXml {

        private readonly HashSet<string> _exclusiveReferenceIds;

        internal XmlSignatureVerifier(XmlDocument document, XmlElement signature) : base(GetContext(document, signature)) {
            _exclusiveReferenceIds = GetExclusiveReferenceIds(signature);
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue) {
            XmlElement result = base.GetIdElement(document, idValue);
            // Missing elements, null IDs and IDs not in the exclusive-only set fall through to the
            // default lookup result.
            if (result == null || idValue == null || !_exclusiveReferenceIds.Contains(idValue)) {
                return result;
            }
            XmlElement cloned = (XmlElement)result.CloneNode(true);
            // The original parent is passed so that in-scope context is added to the copy rather
            // than to the element in the document.
            XmlSignatureHelper.AddInScopeContext(result.ParentNode as XmlElement, cloned, addXmlNamespaceDeclarations: false);
            return cloned;
        }

        private static XmlElement GetContext(XmlDocument document, XmlElement signature) {
            XmlElement signedInfo = XmlSignatureHelper.GetFirstChildElement(signature, "SignedInfo");
            XmlElement method = signedInfo != null ? XmlSignatureHelper.GetFirstChildElement(signedInfo, "CanonicalizationMethod") : null;
            // When SignedInfo declares exclusive canonicalization, a context built from the
            // signature element is used instead of the document root.
            if (method != null && XmlSignatureHelper.IsExclusiveCanonicalization(method.GetAttribute("Algorithm"))) {
                return XmlSignatureHelper.CreateCanonicalizationContext(signature);
            }
            return document.DocumentElement;
        }

        private static HashSet<string> GetExclusiveReferenceIds(XmlElement signature) {
            var exclusive = new HashSet<string>(StringComparer.Ordinal);
            var nonExclusive = new HashSet<string>(StringComparer.Ordinal);
            XmlElement signedInfo = XmlSignatureHelper.GetFirstChildElement(signature, "SignedInfo");
            if (signedInfo != null) {
                foreach (XmlElement reference in XmlSignatureHelper.GetReferences(signedInfo)) {
                    string uri = reference.GetAttribute("URI");
                    // Only same-document references of the form "#id" count; an empty URI or a
                    // lone "#" is skipped.
                    if (uri.Length < 2 || uri[0] != '#') {
                        continue;
                    }
                    if (XmlSignatureHelper.UsesExclusiveCanonicalization(reference)) {
                        exclusive.Add(uri.Substring(1));
                    }
                    else {
                        nonExclusive.Add(uri.Substring(1));
                    }
                }
            }
            // An ID referenced both with and without exclusive canonicalization is removed, so
            // GetIdElement returns the in-document element for it.
            exclusive.ExceptWith(nonExclusive);
            return exclusive;
        }
    }
}
