/*
 * Builds a XAdES signature on top of SignedXml. Sign picks the algorithms, signs a normalized copy
 * of an enveloped document, and adds one reference to the whole document or one per detached file.
 * AddQualifyingProperties then adds the QualifyingProperties object and a reference to its
 * SignedProperties. After ComputeSignature, which an external provider may complete, the result is
 * imported into the caller's document and returned for further unsigned additions. _dataObjects
 * links AddQualifyingProperties to GetIdElement, so the "#SignedProperties-…" reference can be
 * resolved while the signature is computed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using MiroDor.Certificates;

namespace MiroDor.Xml
{
    /// <summary>
    /// <see cref="System.Security.Cryptography.Xml.SignedXml"/> with support for XAdES
    /// qualifying properties (ETSI EN 319 132-1): SignedProperties are added to the
    /// signature and are protected by a reference of the type
    /// http://uri.etsi.org/01903#SignedProperties.
    /// </summary>
    internal sealed class XadesSignedXml : System.Security.Cryptography.Xml.SignedXml
    {
        /// <summary>
        /// CreateXadesElement uses this namespace and prefix for every xades element it writes.
        /// </summary>
        internal const string XadesNamespaceUrl = "http://uri.etsi.org/01903/v1.3.2#";
        internal const string XadesPrefix = "xades";

        private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        /// <summary>Data objects (qualifying properties) added to the signature.</summary>
        private readonly List<System.Security.Cryptography.Xml.DataObject> _dataObjects =
            new List<System.Security.Cryptography.Xml.DataObject>();

        private XadesSignedXml(XmlDocument document)
            : base(document)
        {
        }

        /// <summary>
        /// Used when the document has a root element; the context element comes from
        /// CreateCanonicalizationContext.
        /// </summary>
        private XadesSignedXml(XmlElement context)
            : base(context)
        {
        }

        internal static XmlElement Sign(
            X509Certificate2 signingCertificate, XmlDocument document, DetachedContent detached,
            HashAlgorithm hashAlgorithm, XadesSignedPropertiesOptions options)
        {
            // Null options act as an empty set of options: no policy, no production place and no
            // commitment indication.
            if (options == null)
            {
                options = new XadesSignedPropertiesOptions();
            }

            string signatureMethodUri, digestMethodUri;
            XmlSignatureHelper.GetAlgorithmUris(hashAlgorithm, signingCertificate, out signatureMethodUri, out digestMethodUri);
            XmlSignatureHelper.RegisterRsaSignatureDescriptions();

            // Enveloped content is signed on a normalized copy, and only the finished signature
            // element is carried back into the caller's document by AppendSignature. Detached or
            // rootless documents are used directly.
            XmlDocument workingDocument = detached == null
                && document.DocumentElement != null
                    ? XmlSignatureHelper.CreateNormalizedCopy(document, true)
                    : document;
            XmlElement signedElement = workingDocument.DocumentElement;

            XadesSignedXml signedXml = signedElement != null
                ? new XadesSignedXml(XmlSignatureHelper.CreateCanonicalizationContext(signedElement))
                : new XadesSignedXml(workingDocument);
            // SignedInfo is canonicalized with exclusive C14N, the same transform applied to each
            // reference created below.
            signedXml.SignedInfo.CanonicalizationMethod = XmlDsigExcC14NTransformUrl;

            // One id ties the parts together. For an id X, the parts are "Signature-X", the
            // references "r-X-1" and onward, and "SignedProperties-X", so the Target and
            // ObjectReference values below point at them.
            string signatureId = XmlSignatureHelper.NewSignatureId();
            signedXml.Signature.Id = "Signature-" + signatureId;

            // With an external provider, a placeholder key lets ComputeSignature run.
            // ApplyExternalSignature then receives the computed SignedXml along with the provider.
            // XadesSignature releases the provider in its finally block.
            IExternalSignature externalSignature = DigitalCertificate.TakeExternalSignatureProvider();
            signedXml.SigningKey = externalSignature != null
                ? XmlExternalSigning.CreatePlaceholderKey(signingCertificate)
                : XmlEcdsaSupport.GetSigningKey(signingCertificate);
            // The returned list pairs each content reference's Id with a MIME type;
            // AddQualifyingProperties turns each pair into a DataObjectFormat.
            signedXml.SignedInfo.SignatureMethod = signatureMethodUri;

            // references to the signed content
            List<KeyValuePair<string, string>> dataObjects = detached == null
                ? signedXml.AddDocumentReference(signatureId, digestMethodUri)
                : signedXml.AddFileReferences(detached, signatureId, digestMethodUri);

            System.Security.Cryptography.Xml.KeyInfo keyInfo = new System.Security.Cryptography.Xml.KeyInfo();
            keyInfo.AddClause(new System.Security.Cryptography.Xml.KeyInfoX509Data(signingCertificate));
            signedXml.KeyInfo = keyInfo;

            // XAdES qualifying properties (Object) + signature itself
            signedXml.AddQualifyingProperties(
                workingDocument, signingCertificate, signatureId, dataObjects, hashAlgorithm, digestMethodUri, options);

            // ComputeSignature digests every reference, including the SignedProperties one, so the
            // qualifying properties must already be added at this point.
            signedXml.ComputeSignature();
            if (externalSignature != null)
            {
                XmlExternalSigning.ApplyExternalSignature(
                    signedXml, signingCertificate, externalSignature, signatureMethodUri, signedElement);
            }

            // The element is imported into the caller's document, not the working copy, and the
            // imported node is returned.
            return AppendSignature(document, signedXml.GetXml());
        }

        /// <summary>
        /// Resolves Id references also from the <see cref="System.Security.Cryptography.Xml.DataObject"/>
        /// nodes (a generic <see cref="System.Security.Cryptography.Xml.Reference"/> URI points to
        /// the whole document, where Id attributes inside DataObjects are not visible through a
        /// plain getElementById).
        /// </summary>
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            // The base lookup runs first. The SignedProperties element lives only in a DataObject
            // and is never appended to a document tree, so the base lookup cannot find it and the
            // search below can.
            if (string.IsNullOrEmpty(idValue))
            {
                return null;
            }
            XmlElement element = base.GetIdElement(document, idValue);
            if (element != null)
            {
                return element;
            }
            foreach (System.Security.Cryptography.Xml.DataObject dataObject in _dataObjects)
            {
                element = FindElementById(dataObject.Data, idValue);
                if (element != null)
                {
                    return element;
                }
            }
            return null;
        }

        private List<KeyValuePair<string, string>> AddDocumentReference(string signatureId, string digestMethod)
        {
            System.Security.Cryptography.Xml.Reference reference = new System.Security.Cryptography.Xml.Reference
            {
                Uri = string.Empty,
                Id = "r-" + signatureId + "-1",
                DigestMethod = digestMethod
            };
            // Transforms run in the order added: XmlSignatureHelper's exclude-signatures transform
            // first, then exclusive C14N. An empty Uri selects the whole document.
            reference.AddTransform(XmlSignatureHelper.CreateExcludeSignaturesTransform());
            reference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform());
            AddReference(reference);

            var dataObjects = new List<KeyValuePair<string, string>>();
            // Enveloped content always gets exactly one format entry, of type text/xml.
            dataObjects.Add(new KeyValuePair<string, string>(reference.Id, "text/xml"));
            return dataObjects;
        }

        private List<KeyValuePair<string, string>> AddFileReferences(
            DetachedContent detached, string signatureId, string digestMethod)
        {
            var dataObjects = new List<KeyValuePair<string, string>>();
            // For two files with id X, the references get the ids "r-X-1" and "r-X-2", in the
            // order of detached.Files.
            for (int i = 0; i < detached.Files.Count; i++)
            {
                DetachedFile file = detached.Files[i];
                // Each digest is computed from an in-memory read-only stream over the file's
                // bytes, with ReferenceUri written as the reference's Uri.
                System.Security.Cryptography.Xml.Reference reference = new System.Security.Cryptography.Xml.Reference(
                    new MemoryStream(file.Data, false))
                {
                    Uri = file.ReferenceUri,
                    Id = "r-" + signatureId + "-" + (i + 1).ToString(),
                    DigestMethod = digestMethod
                };
                AddReference(reference);
                // The MIME type is derived from the file's name only.
                dataObjects.Add(new KeyValuePair<string, string>(reference.Id, XmlSignatureHelper.GetMimeType(file.Name)));
            }
            return dataObjects;
        }

        private void AddQualifyingProperties(
            XmlDocument document, X509Certificate2 signingCertificate, string signatureId,
            List<KeyValuePair<string, string>> dataObjects, HashAlgorithm hashAlgorithm, string digestMethod,
            XadesSignedPropertiesOptions options)
        {
            // reference of type SignedProperties (is also signed by the ds:Signature itself)
            string signedPropertiesId = "SignedProperties-" + signatureId;
            // This reference makes the signed properties part of SignedInfo, so changing them
            // after signing breaks verification.
            System.Security.Cryptography.Xml.Reference propertiesReference =
                new System.Security.Cryptography.Xml.Reference
                {
                    Uri = "#" + signedPropertiesId,
                    Type = SignedPropertiesType,
                    DigestMethod = digestMethod
                };
            propertiesReference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform());
            AddReference(propertiesReference);

            // <ds:Object>
            //   <xades:QualifyingProperties Target="#Signature-...">
            XmlElement objectElement = document.CreateElement("Object", XmlDsigNamespaceUrl);
            XmlElement qualifyingProperties = AppendXadesElement(objectElement, "QualifyingProperties");
            // Target points back at this signature's own Id, as set in Sign.
            qualifyingProperties.SetAttribute("Target", "#" + Signature.Id);

            XmlElement signedProperties = AppendXadesElement(qualifyingProperties, "SignedProperties");
            signedProperties.SetAttribute("Id", signedPropertiesId);

            // SignedSignatureProperties
            XmlElement signedSignatureProperties = AppendXadesElement(signedProperties, "SignedSignatureProperties");
            // The "s" format gives yyyy-MM-ddTHH:mm:ss with no zone, so the appended "Z" marks the
            // UTC value.
            AppendXadesElement(signedSignatureProperties, "SigningTime").InnerText =
                DateTime.UtcNow.ToString("s") + "Z";
            AppendSigningCertificate(signedSignatureProperties, signingCertificate, hashAlgorithm, digestMethod);
            // Children are appended in schema order: SigningTime, SigningCertificateV2, then the
            // policy, then the production place.
            if (options.Policy != null)
            {
                // must directly follow SigningCertificateV2 in the XAdES schema
                signedSignatureProperties.AppendChild(CreateSignaturePolicyIdentifier(document, options.Policy));
            }
            // A production place whose parts are all empty is skipped, just as a null one is.
            if (options.ProductionPlace != null && !options.ProductionPlace.IsEmpty)
            {
                signedSignatureProperties.AppendChild(CreateSignatureProductionPlace(document, options.ProductionPlace));
            }

            // SignedDataObjectProperties
            XmlElement signedDataObjectProperties = AppendXadesElement(signedProperties, "SignedDataObjectProperties");
            // Each entry writes an ObjectReference such as "#r-X-1" with its MIME type.
            foreach (KeyValuePair<string, string> dataObject in dataObjects)
            {
                XmlElement format = AppendXadesElement(signedDataObjectProperties, "DataObjectFormat");
                format.SetAttribute("ObjectReference", "#" + dataObject.Key);
                AppendXadesElement(format, "MimeType").InnerText = dataObject.Value;
            }
            string commitmentType = XadesSignedPropertiesOptions.GetCommitmentTypeUri(options.CommitmentType);
            // AllSignedDataObjects makes the commitment cover every reference rather than naming
            // each one.
            if (commitmentType != null)
            {
                XmlElement commitmentIndication = AppendXadesElement(signedDataObjectProperties, "CommitmentTypeIndication");
                XmlElement commitmentTypeId = AppendXadesElement(commitmentIndication, "CommitmentTypeId");
                AppendXadesElement(commitmentTypeId, "Identifier").InnerText = commitmentType;
                AppendXadesElement(commitmentIndication, "AllSignedDataObjects");
            }

            System.Security.Cryptography.Xml.DataObject dataObjectContainer = new System.Security.Cryptography.Xml.DataObject();
            // SelectNodes(".") yields a list holding only the QualifyingProperties element, which
            // becomes the content of the signature's Object.
            dataObjectContainer.Data = qualifyingProperties.SelectNodes(".");
            AddObject(dataObjectContainer);
            _dataObjects.Add(dataObjectContainer);
        }

        private static void AppendSigningCertificate(
            XmlElement signedSignatureProperties, X509Certificate2 signingCertificate,
            HashAlgorithm hashAlgorithm, string digestMethodUri)
        {
            XmlDocument document = signedSignatureProperties.OwnerDocument;

            // The certificate is identified by a digest of its DER bytes (RawData), made with the
            // signature's hash algorithm, plus IssuerSerialV2.
            XmlElement signingCertificateV2 = AppendXadesElement(signedSignatureProperties, "SigningCertificateV2");
            XmlElement certificate = AppendXadesElement(signingCertificateV2, "Cert");

            XmlElement certDigest = AppendXadesElement(certificate, "CertDigest");
            XmlElement digestMethod = document.CreateElement("DigestMethod", XmlDsigNamespaceUrl);
            digestMethod.SetAttribute("Algorithm", digestMethodUri);
            certDigest.AppendChild(digestMethod);
            XmlElement digestValue = document.CreateElement("DigestValue", XmlDsigNamespaceUrl);
            // DigestMethod and DigestValue use the XML signature namespace, while their parents
            // use the xades namespace.
            digestValue.InnerText = Convert.ToBase64String(
                XmlSignatureHelper.ComputeHash(hashAlgorithm, signingCertificate.RawData));
            certDigest.AppendChild(digestValue);

            XmlElement issuerSerialV2 = AppendXadesElement(certificate, "IssuerSerialV2");
            issuerSerialV2.InnerText = GetIssuerSerialV2(signingCertificate);
        }

        /// <summary>
        /// Builds a SignaturePolicyIdentifier with an explicit policy (ETSI EN 319 132-1,
        /// clause 5.2.9): SignaturePolicyId/Identifier (OID URN or URI identifier, with a
        /// Qualifier attribute only for OIDs), /SigPolicyHash (the policy document hash) and an
        /// optional SigPolicyQualifiers/SigPolicyQualifier/SPURI.
        /// </summary>
        private static XmlElement CreateSignaturePolicyIdentifier(
            XmlDocument document, XadesSignaturePolicy policy)
        {
            // The element is built without a parent; AddQualifyingProperties appends it right
            // after SigningCertificateV2.
            XmlElement signaturePolicyIdentifier = CreateXadesElement(document, "SignaturePolicyIdentifier");
            XmlElement signaturePolicyId = AppendXadesElement(signaturePolicyIdentifier, "SignaturePolicyId");

            XmlElement identifier = AppendXadesElement(
                AppendXadesElement(signaturePolicyId, "SigPolicyId"), "Identifier");
            // The OIDAsURN qualifier is written only for identifiers that Create turned into
            // urn:oid form; URI identifiers get no Qualifier attribute.
            if (policy.IdentifierIsOid)
            {
                identifier.SetAttribute("Qualifier", "OIDAsURN");
            }
            identifier.InnerText = policy.Identifier;

            XmlElement sigPolicyHash = AppendXadesElement(signaturePolicyId, "SigPolicyHash");
            XmlElement digestMethod = document.CreateElement("DigestMethod", XmlDsigNamespaceUrl);
            digestMethod.SetAttribute("Algorithm", policy.DigestMethodUri);
            sigPolicyHash.AppendChild(digestMethod);
            XmlElement digestValue = document.CreateElement("DigestValue", XmlDsigNamespaceUrl);
            // The policy hash is written as base64 of the bytes the caller supplied; nothing is
            // recomputed here.
            digestValue.InnerText = Convert.ToBase64String(policy.DigestValue);
            sigPolicyHash.AppendChild(digestValue);

            if (policy.Url != null)
            {
                XmlElement sigPolicyQualifier = AppendXadesElement(
                    AppendXadesElement(signaturePolicyId, "SigPolicyQualifiers"), "SigPolicyQualifier");
                AppendXadesElement(sigPolicyQualifier, "SPURI").InnerText = policy.Url;
            }

            return signaturePolicyIdentifier;
        }

        /// <summary>
        /// Builds a SignatureProductionPlaceV2 element: only the properties that have a value
        /// are written, as xades:City, xades:StreetAddress, xades:StateOrProvince,
        /// xades:PostalCode and xades:CountryName.
        /// </summary>
        private static XmlElement CreateSignatureProductionPlace(XmlDocument document, XadesProductionPlace place)
        {
            // AppendTextElement skips null or empty parts, so only the parts that have a value
            // appear, in fixed order.
            XmlElement productionPlace = CreateXadesElement(document, "SignatureProductionPlaceV2");
            AppendTextElement(productionPlace, "City", place.City);
            AppendTextElement(productionPlace, "StreetAddress", place.StreetAddress);
            AppendTextElement(productionPlace, "StateOrProvince", place.StateOrProvince);
            AppendTextElement(productionPlace, "PostalCode", place.PostalCode);
            AppendTextElement(productionPlace, "CountryName", place.CountryName);
            return productionPlace;
        }

        private static XmlElement AppendSignature(XmlDocument document, XmlElement signature)
        {
            XmlElement appended;
            // With a root element, the signature becomes the root's last child, which is the
            // enveloped layout. With no root, as in detached signing, an XML declaration is added
            // and the signature becomes the root.
            if (document.DocumentElement != null)
            {
                // ImportNode is required because the signature element belongs to SignedXml's own
                // document.
                appended = (XmlElement)document.DocumentElement.AppendChild(document.ImportNode(signature, true));
            }
            else
            {
                document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", null));
                appended = (XmlElement)document.AppendChild(document.ImportNode(signature, true));
            }
            document.PreserveWhitespace = true;
            return appended;
        }

        private static string GetIssuerSerialV2(X509Certificate2 certificate)
        {
            // BouncyCastle reparses the DER bytes to reach the issuer name and serial number as
            // ASN.1 objects.
            Org.BouncyCastle.X509.X509Certificate bouncyCertificate = new X509CertificateParser().ReadCertificate(certificate.RawData);
            // The issuer is wrapped as a single GeneralName, and the DER-encoded IssuerSerial is
            // returned as base64.
            IssuerSerial issuerSerial = new IssuerSerial(
                new GeneralNames(new GeneralName(bouncyCertificate.IssuerDN)),
                new DerInteger(bouncyCertificate.SerialNumber));
            return Convert.ToBase64String(issuerSerial.GetDerEncoded());
        }

        /// <summary>
        /// Depth-first, pre-order search over the nodes; the first element whose Id attribute
        /// exactly matches wins, and the comparison is case-sensitive.
        /// </summary>
        private static XmlElement FindElementById(XmlNodeList nodes, string id)
        {
            foreach (XmlNode node in nodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null && element.GetAttribute("Id") == id)
                {
                    return element;
                }
                // Children of non-element nodes are searched too; text nodes simply have none.
                XmlElement found = FindElementById(node.ChildNodes, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static XmlElement CreateXadesElement(XmlDocument document, string localName)
        {
            return document.CreateElement(XadesPrefix, localName, XadesNamespaceUrl);
        }

        private static XmlElement AppendXadesElement(XmlElement parent, string localName)
        {
            return (XmlElement)parent.AppendChild(CreateXadesElement(parent.OwnerDocument, localName));
        }

        private static void AppendTextElement(XmlElement parent, string localName, string value)
        {
            // A null or empty value writes no element, which keeps empty address parts out of the
            // output.
            if (!string.IsNullOrEmpty(value))
            {
                AppendXadesElement(parent, localName).InnerText = value;
            }
        }
    }
}
