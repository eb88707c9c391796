/*
 * Extends an existing XAdES signature element in place with unsigned long-term validation
 * properties. It adds a signature time-stamp over the SignatureValue, the certificates and
 * revocation data (CRLs, OCSP responses) of the signer's chain and of the time-stamp signers'
 * chains, time-stamp validation data, and an archive time-stamp over the signature and its
 * referenced data. The XML document is the only state shared between calls, so call order matters.
 * AddValidationData records only time-stamps already present. AddArchiveTimestamp hashes only the
 * unsigned properties present when it runs, so properties appended later are not covered.
 * ValidationData gathers and de-duplicates validation values before they are written as Base64
 * elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using MiroDor.Certificates;
using MiroDor.Timestamping;



namespace MiroDor.Xml
{
	/// <summary>
	/// XAdES-T / XAdES-LT / XAdES-LTA support: signature, certificate, revocation and archive
	/// time-stamps attached to a XAdES signature.
	/// </summary>
	/// <remarks>
	/// Data used for validation (certificates, CRLs, OCSP responses) is encapsulated in the
	/// CertificateValues and RevocationValues elements of the UnsignedSignatureProperties
	/// block, which is outside any signed scope, so the signature remains valid after their
	/// addition.
	/// </remarks>
	internal static class XadesLtvHelper
	{
		/// <summary>
		/// XAdES 1.3.2 namespace of QualifyingProperties, the unsigned property containers and the
		/// encapsulated values; lookups compare this URI exactly, so look-alike elements in another
		/// namespace are ignored.
		/// </summary>
		private const string XadesNamespaceUrl = "http://uri.etsi.org/01903/v1.3.2#";
		private const string XadesPrefix = "xades";
		/// <summary>
		/// Namespace of the ArchiveTimeStamp and TimeStampValidationData elements; it gets its own
		/// prefix in the created elements.
		/// </summary>
		private const string Xades141NamespaceUrl = "http://uri.etsi.org/01903/v1.4.1#";
		private const string Xades141Prefix = "xades141";
		/// <summary>
		/// Timeout passed to HttpTransport.Get for every CRL download in DownloadCrl.
		/// </summary>
		private const int CrlDownloadTimeout = 20000;

		/// <summary>
		/// Adds the SignatureTimeStamp, computed over the SignatureValue element (XAdES-T).
		/// </summary>
		internal static void AddSignatureTimestamp(XmlElement signature, TimestampSettings timeStamping)
		{
			// The SignatureValue element is the only input of this time-stamp.
			XmlElement signatureValue = XmlSignatureHelper.GetFirstChildElement(signature, "SignatureValue");
			if (signatureValue == null)
				throw new CryptographicException("The signature has no SignatureValue element.");

			// Canonicalize uses exclusive C14N on a standalone copy, which matches the algorithm
			// CreateTimestampElement records in the new element.
			byte[] token = GetTimestampToken(timeStamping, Canonicalize(signatureValue));

			XmlElement timeStamp = CreateTimestampElement(signature.OwnerDocument, XadesPrefix,
				"SignatureTimeStamp", XadesNamespaceUrl, token);
			// Appended after any existing unsigned properties; the UnsignedProperties containers
			// are created on demand, and a missing QualifyingProperties throws.
			GetUnsignedSignatureProperties(signature).AppendChild(timeStamp);
		}

		/// <summary>
		/// Adds the CertificateValues and RevocationValues elements with the validation data
		/// of the certificate chain of the signature (XAdES-LT content).
		/// </summary>
		/// <remarks>
		/// The certificates embedded in the KeyInfo element are used to build the chain, but
		/// they are excluded from the recorded certificates.
		/// </remarks>
		internal static void AddValidationData(XmlElement signature, X509Certificate2 signingCertificate,
			XadesLtvLevel ltvLevel, int maxCrlSize)
		{
			// The KeyInfo certificates serve as the extra store for chain building, so
			// intermediates shipped with the signature can complete the chain.
			List<X509Certificate2> inputCertificates = XmlSignatureHelper.GetKeyInfoCertificates(signature);
			ValidationData validationData = new ValidationData();
			// BuildChain returns the chain leaf first, which AddChain relies on to pair each
			// certificate with its issuer at the next position.
			validationData.AddChain(BuildChain(signingCertificate, inputCertificates), ltvLevel, maxCrlSize);

			// Certificates and revocation data used to validate the signature time-stamp(s).
			foreach (byte[] token in GetTimestampTokens(signature, false))
				validationData.AddTimestampChain(token, ltvLevel, maxCrlSize);

			// Removal happens after AddChain, so KeyInfo certificates are left out of
			// CertificateValues but their revocation data is still collected; matching is by
			// thumbprint.
			validationData.Certificates.RemoveAll(certificate =>
				inputCertificates.Exists(keyInfoCertificate => keyInfoCertificate.Thumbprint == certificate.Thumbprint));

			XmlElement unsignedProperties = GetUnsignedSignatureProperties(signature);
			// CertificateValues is appended even when every certificate was removed, producing an
			// empty element; RevocationValues appears only if at least one CRL or OCSP response
			// was obtained.
			unsignedProperties.AppendChild(CreateCertificateValues(signature.OwnerDocument, validationData.Certificates));
			if (validationData.HasRevocationData)
				unsignedProperties.AppendChild(CreateRevocationValues(signature.OwnerDocument,
					validationData.Crls, validationData.OcspResponses));
		}

		/// <summary>
		/// Adds the TimeStampValidationData element (XAdES 1.4.1) with the validation data of
		/// the time-stamps already added, used to validate the archive time-stamp(s).
		/// </summary>
		internal static void AddTimestampValidationData(XmlElement signature, XadesLtvLevel ltvLevel, int maxCrlSize)
		{
			ValidationData validationData = new ValidationData();
			// Unlike AddValidationData, archive time-stamps are included here, so their chains are
			// covered too.
			foreach (byte[] token in GetTimestampTokens(signature, true))
				validationData.AddTimestampChain(token, ltvLevel, maxCrlSize);

			// Only record data not already present elsewhere in the unsigned properties
			HashSet<string> present = GetEncapsulatedValues(signature);
			// KeyInfo certificates count as present, so they are not repeated inside
			// TimeStampValidationData.
			foreach (X509Certificate2 certificate in XmlSignatureHelper.GetKeyInfoCertificates(signature))
				present.Add(Convert.ToBase64String(certificate.RawData));
			// Matching compares the Base64 of the exact DER bytes, so a value is skipped only if
			// the identical encoding is already encapsulated.
			validationData.Certificates.RemoveAll(certificate => present.Contains(Convert.ToBase64String(certificate.RawData)));
			validationData.Crls.RemoveAll(crl => present.Contains(Convert.ToBase64String(crl)));
			validationData.OcspResponses.RemoveAll(response => present.Contains(Convert.ToBase64String(response)));

			// When every collected value is already present elsewhere, no element is added at all;
			// an empty TimeStampValidationData is never written.
			if (validationData.Certificates.Count == 0 && !validationData.HasRevocationData)
				return;

			XmlDocument document = signature.OwnerDocument;
			XmlElement element = document.CreateElement(Xades141Prefix, "TimeStampValidationData", Xades141NamespaceUrl);
			element.SetAttribute("Id", "TimeStampValidationData-" + XmlSignatureHelper.NewSignatureId());
			if (validationData.Certificates.Count > 0)
				element.AppendChild(CreateCertificateValues(document, validationData.Certificates));
			if (validationData.HasRevocationData)
				element.AppendChild(CreateRevocationValues(document, validationData.Crls, validationData.OcspResponses));

			GetUnsignedSignatureProperties(signature).AppendChild(element);
		}

		/// <summary>
		/// Indicates whether the unsigned properties already contain an archive time-stamp.
		/// </summary>
		internal static bool HasArchiveTimestamp(XmlElement signature)
		{
			// Read-only lookup: a signature without QualifyingProperties or unsigned properties
			// yields false instead of having the containers created.
			XmlElement unsignedProperties = FindUnsignedSignatureProperties(signature);
			return unsignedProperties != null && GetChild(unsignedProperties, "ArchiveTimeStamp", Xades141NamespaceUrl) != null;
		}

		/// <summary>
		/// Adds an ArchiveTimeStamp (XAdES 1.4.1) over the whole signature (XAdES-LTA).
		/// </summary>
		internal static void AddArchiveTimestamp(XmlElement signature, TimestampSettings timeStamping)
		{
			// Without detached content, any reference whose URI is neither empty nor a fragment
			// makes GetReferenceInput throw.
			AddArchiveTimestamp(signature, timeStamping, null);
		}

		/// <summary>
		/// Adds an ArchiveTimeStamp (XAdES 1.4.1) over the whole signature (XAdES-LTA).
		/// </summary>
		/// <remarks>
		/// For a detached signature, the time-stamp also covers the data referenced by the
		/// signature, supplied in <paramref name="detached"/>.
		/// </remarks>
		internal static void AddArchiveTimestamp(XmlElement signature, TimestampSettings timeStamping, DetachedContent detached)
		{
			XmlDocument document = signature.OwnerDocument;
			// All inputs are concatenated into one buffer in a fixed order that a verifier must
			// reproduce; only the digest of the whole buffer is time-stamped.
			using (MemoryStream data = new MemoryStream())
			{
				// Each reference's data is recomputed and checked against its DigestValue before
				// it is written, so altered referenced data aborts the archive time-stamp.
				XmlElement signedInfo = XmlSignatureHelper.GetFirstChildElement(signature, "SignedInfo");

				// 1. The referenced data objects, as defined by their References
				foreach (XmlElement reference in XmlSignatureHelper.GetReferences(signedInfo))
					Write(data, GetReferenceData(document, reference, detached));
				// 2. The SignedInfo, the SignatureValue and the KeyInfo
				Write(data, Canonicalize(signedInfo));
				Write(data, Canonicalize(XmlSignatureHelper.GetFirstChildElement(signature, "SignatureValue")));
				XmlElement keyInfo = XmlSignatureHelper.GetFirstChildElement(signature, "KeyInfo");
				// KeyInfo is optional and contributes nothing when absent.
				if (keyInfo != null)
					Write(data, Canonicalize(keyInfo));
				// 3. The unsigned properties present at that time
				foreach (XmlNode node in GetUnsignedSignatureProperties(signature).ChildNodes)
				{
					// Only element children are written, so whitespace text between properties is
					// skipped; earlier archive time-stamps and validation data are included, so
					// each new archive time-stamp covers the previous ones.
					XmlElement element = node as XmlElement;
					if (element != null)
						Write(data, Canonicalize(element));
				}
				// 4. Any other Object element of the signature
				foreach (XmlNode node in signature.ChildNodes)
				{
					XmlElement element = node as XmlElement;
					// Only XMLDSig Object elements that do not hold the QualifyingProperties are
					// written, since the unsigned properties were already written element by
					// element in step 3.
					if (element != null && element.LocalName == "Object"
						&& element.NamespaceURI == "http://www.w3.org/2000/09/xmldsig#"
						&& element.GetElementsByTagName("QualifyingProperties", XadesNamespaceUrl).Count == 0)
						Write(data, Canonicalize(element));
				}

				// The whole concatenation is hashed once and the digest is sent to the time-stamp
				// server.
				byte[] token = GetTimestampToken(timeStamping, data.ToArray());

				XmlElement archiveTimestamp = CreateTimestampElement(document, Xades141Prefix,
					"ArchiveTimeStamp", Xades141NamespaceUrl, token);
				// Appended only after hashing, so the new time-stamp is not part of its own input.
				GetUnsignedSignatureProperties(signature).AppendChild(archiveTimestamp);
			}
		}

		/// <summary>
		/// Computes the data of a reference the signature actually signed, verifying it
		/// against the digest recorded in the reference.
		/// </summary>
		/// <remarks>
		/// The transforms of the reference are applied, except that an XPath transform is
		/// replaced by a transform excluding the signatures.
		/// </remarks>
		internal static byte[] GetReferenceData(XmlDocument document, XmlElement referenceElement, DetachedContent detached)
		{
			// Every Transform of the reference is checked before any data is computed; one
			// unsupported algorithm rejects the whole reference.
			foreach (object node in referenceElement.GetElementsByTagName("Transform", SignedXml.XmlDsigNamespaceUrl))
			{
				XmlElement transform = (XmlElement)node;
				if (!IsAllowedTransform(transform))
					throw new CryptographicException("Unsupported reference transform: " + transform.GetAttribute("Algorithm"));
			}

			// The reference is parsed only to obtain its TransformChain; its digest is verified
			// separately below.
			Reference reference = new Reference();
			reference.LoadXml(referenceElement);
			string uri = referenceElement.GetAttribute("URI");

			// The exclusive-canonicalization flag decides whether ancestor namespace context is
			// copied onto a fragment referenced by Id.
			object input = GetReferenceInput(document, uri, XmlSignatureHelper.UsesExclusiveCanonicalization(referenceElement), detached);
			foreach (Transform transform in reference.TransformChain)
			{
				// IsAllowedTransform accepts only the XPath expression that excludes signatures,
				// so that transform is applied through the helper from
				// CreateExcludeSignaturesTransform instead of the loaded XPath transform.
				Transform transformToApply = transform is XmlDsigXPathTransform
					? XmlSignatureHelper.CreateExcludeSignaturesTransform()
					: transform;
				// Each transform's output becomes the next one's input, in the order the reference
				// declares them.
				transformToApply.LoadInput(input);
				input = transformToApply.GetOutput();
			}
			// An octet stream is used as it is; otherwise, the canonicalized node set is used.
			byte[] data;
			// An octet stream comes from detached data or from a canonicalization transform and is
			// used byte for byte.
			if (input is Stream)
				data = ReadAll((Stream)input);
			else
			{
				// A remaining node set is converted to octets with inclusive C14N without
				// comments, the default node-set-to-octets conversion of XML signatures.
				XmlDsigC14NTransform canonicalization = new XmlDsigC14NTransform();
				canonicalization.LoadInput(input);
				data = ReadAll((Stream)canonicalization.GetOutput(typeof(Stream)));
			}

			XmlElement digestMethod = XmlSignatureHelper.GetFirstChildElement(referenceElement, "DigestMethod");
			XmlElement digestValue = XmlSignatureHelper.GetFirstChildElement(referenceElement, "DigestValue");
			// A missing DigestMethod leaves the digest null, which throws below just like a
			// missing DigestValue or a mismatch.
			byte[] digest = digestMethod != null
				? XmlSignatureHelper.ComputeDigest(digestMethod.GetAttribute("Algorithm"), data)
				: null;
			// The recorded value is trimmed before comparison, so surrounding whitespace in
			// DigestValue does not cause a mismatch.
			if (digest == null || digestValue == null || Convert.ToBase64String(digest) != digestValue.InnerText.Trim())
				throw new CryptographicException("Archive time-stamp: the data of the reference '" + uri + "' does not match its digest.");

			return data;
		}

		/// <summary>
		/// Canonicalizes the SignedInfo element with the canonicalization algorithm declared
		/// in the signature.
		/// </summary>
		internal static byte[] CanonicalizeSignedInfo(XmlElement signedInfo)
		{
			XmlElement method = XmlSignatureHelper.GetFirstChildElement(signedInfo, "CanonicalizationMethod");
			if (method == null)
				throw new CryptographicException("The SignedInfo has no CanonicalizationMethod.");

			// The declared algorithm must be one of the four canonicalization URIs that
			// CreateCanonicalizationTransform accepts; any other throws.
			string algorithm = method.GetAttribute("Algorithm");
			Transform transform = CreateCanonicalizationTransform(algorithm);
			// Child nodes of CanonicalizationMethod, such as an InclusiveNamespaces prefix list,
			// are passed to the transform.
			if (method.HasChildNodes)
				transform.LoadInnerXml(method.ChildNodes);

			// The SignedInfo carries the in-scope context of its parent
			XmlDocument document = new XmlDocument { PreserveWhitespace = true };
			// Importing into a new document drops the namespace declarations inherited from
			// ancestors; AddInScopeContext puts the parent's context back on the clone.
			XmlElement clone = (XmlElement)document.ImportNode(signedInfo, true);
			document.AppendChild(clone);
			// The flag is true for inclusive algorithms, which render inherited context, and false
			// for exclusive ones.
			XmlSignatureHelper.AddInScopeContext(signedInfo.ParentNode as XmlElement, clone,
				!XmlSignatureHelper.IsExclusiveCanonicalization(algorithm));
			transform.LoadInput(document);
			// ReadAll disposes the transform's output stream after copying it.
			return ReadAll((Stream)transform.GetOutput(typeof(Stream)));
		}

		// The data referenced by the URI of a signature reference
		private static object GetReferenceInput(XmlDocument document, string uri, bool isExclusive, DetachedContent detached)
		{
			// An empty URI references the whole document without comments, so a normalized copy is
			// stripped of comments and then re-parsed.
			if (uri.Length == 0)
			{
				XmlDocument normalized = XmlSignatureHelper.CreateNormalizedCopy(document, true);
				RemoveComments(normalized);
				return ParseWithConformingReader(normalized);
			}

			// Only a bare fragment is handled; a fragment such as "#xpointer(/)" would be looked
			// up as the literal Id "xpointer(/)" and fail to resolve.
			if (uri[0] == '#')
			{
				// Null covers both no match and more than one match, and both throw.
				XmlElement element = FindUniqueElementById(document, uri.Substring(1));
				if (element == null)
					throw new CryptographicException("Archive time-stamp: the reference '" + uri + "' cannot be resolved.");
				XmlDocument copy = new XmlDocument { PreserveWhitespace = true };
				XmlElement clone = (XmlElement)copy.ImportNode(element, true);
				copy.AppendChild(clone);
				// As for SignedInfo, inherited context is copied only when the reference's
				// canonicalization is inclusive.
				XmlSignatureHelper.AddInScopeContext(element.ParentNode as XmlElement, clone, !isExclusive);
				RemoveComments(copy);
				return copy;
			}

			// External references resolve through the original data only
			if (detached == null)
				throw new CryptographicException("Archive time-stamp: the signature is detached; the original file is required (" + uri + ").");
			// The URI is passed to Resolve exactly as written in the reference.
			byte[] data = detached.Resolve(uri);
			if (data == null)
				throw new CryptographicException("The detached data referenced by '" + uri + "' was not provided.");
			// Returned as a read-only stream so the transform chain treats it as an octet stream.
			return new MemoryStream(data, false);
		}

		private static byte[] GetTimestampToken(TimestampSettings timeStamping, byte[] data)
		{
			// Every time-stamp level needs a server, so a missing setting fails before any
			// hashing.
			if (timeStamping == null || timeStamping.ServerUrl == null)
				throw new ArgumentException("TimeStamping.ServerUrl must be set for XAdES-T, XAdES-LT and XAdES-LTA signatures.");
			HashAlgorithm algorithm = timeStamping.HashAlgorithm;
			// Only SHA-256, SHA-384 and SHA-512 are accepted; any other setting throws before a
			// request is made.
			if (algorithm != HashAlgorithm.SHA256 && algorithm != HashAlgorithm.SHA384 && algorithm != HashAlgorithm.SHA512)
				throw new ArgumentException("The time-stamp hash algorithm " + algorithm
					+ " is not supported for XML signatures (use SHA256, SHA384 or SHA512).");

			// Only the digest of the data is passed to the time-stamp request, not the data
			// itself.
			return timeStamping.GetTimestampToken(algorithm.ComputeHash(data));
		}

		/// <summary>
		/// Returns the RFC 3161 tokens of the time-stamps already added to the signature.
		/// </summary>
		private static List<byte[]> GetTimestampTokens(XmlElement signature, bool includeArchive)
		{
			// An empty list is returned when there are no unsigned properties; nothing is created
			// here.
			List<byte[]> tokens = new List<byte[]>();
			XmlElement unsignedProperties = FindUnsignedSignatureProperties(signature);
			if (unsignedProperties == null)
				return tokens;

			foreach (XmlNode node in unsignedProperties.ChildNodes)
			{
				XmlElement element = node as XmlElement;
				if (element == null)
					continue;
				// Both the local name and the exact namespace must match, so a SignatureTimeStamp
				// in the 1.4.1 namespace is not read.
				bool isSignature = element.LocalName == "SignatureTimeStamp" && element.NamespaceURI == XadesNamespaceUrl;
				bool isArchive = element.LocalName == "ArchiveTimeStamp" && element.NamespaceURI == Xades141NamespaceUrl;
				// With includeArchive false, only signature time-stamps are read, as
				// AddValidationData needs.
				if (!(isSignature || (includeArchive && isArchive)))
					continue;

				foreach (XmlNode child in element.ChildNodes)
				{
					// EncapsulatedTimeStamp is matched by local name only; its text is trimmed,
					// and a malformed Base64 value throws FormatException.
					if (child is XmlElement && child.LocalName == "EncapsulatedTimeStamp")
						tokens.Add(Convert.FromBase64String(child.InnerText.Trim()));
				}
			}

			return tokens;
		}

		private static XmlElement CreateTimestampElement(XmlDocument document, string prefix, string localName, string namespaceUrl, byte[] token)
		{
			XmlElement element = document.CreateElement(prefix, localName, namespaceUrl);
			// The Id is the element name plus a fresh identifier, for example "ArchiveTimeStamp-"
			// followed by a new id.
			element.SetAttribute("Id", localName + "-" + XmlSignatureHelper.NewSignatureId());

			XmlElement method = document.CreateElement("CanonicalizationMethod", SignedXml.XmlDsigNamespaceUrl);
			// Records exclusive C14N, which is what Canonicalize applies to every time-stamped
			// element here.
			method.SetAttribute("Algorithm", SignedXml.XmlDsigExcC14NTransformUrl);
			element.AppendChild(method);

			// EncapsulatedTimeStamp always uses the 1.3.2 namespace, even inside the 1.4.1
			// ArchiveTimeStamp.
			XmlElement value = document.CreateElement(XadesPrefix, "EncapsulatedTimeStamp", XadesNamespaceUrl);
			value.InnerText = Convert.ToBase64String(token);
			element.AppendChild(value);

			return element;
		}

		private static XmlElement CreateCertificateValues(XmlDocument document, List<X509Certificate2> certificates)
		{
			XmlElement element = document.CreateElement(XadesPrefix, "CertificateValues", XadesNamespaceUrl);
			element.SetAttribute("Id", "CertificateValues-" + XmlSignatureHelper.NewSignatureId());
			// Certificates are written in list order as their raw DER bytes.
			foreach (X509Certificate2 certificate in certificates)
				AppendBase64Element(element, "EncapsulatedX509Certificate", certificate.RawData);
			return element;
		}

		private static XmlElement CreateRevocationValues(XmlDocument document, List<byte[]> crls, List<byte[]> ocspResponses)
		{
			XmlElement element = document.CreateElement(XadesPrefix, "RevocationValues", XadesNamespaceUrl);
			element.SetAttribute("Id", "RevocationValues-" + XmlSignatureHelper.NewSignatureId());

			// Each sub-container is omitted when its list is empty; callers invoke this only when
			// HasRevocationData holds, so at least one is written.
			if (crls.Count > 0)
			{
				XmlElement crlValues = document.CreateElement(XadesPrefix, "CRLValues", XadesNamespaceUrl);
				foreach (byte[] crl in crls)
					AppendBase64Element(crlValues, "EncapsulatedCRLValue", crl);
				element.AppendChild(crlValues);
			}

			if (ocspResponses.Count > 0)
			{
				XmlElement ocspValues = document.CreateElement(XadesPrefix, "OCSPValues", XadesNamespaceUrl);
				foreach (byte[] response in ocspResponses)
					AppendBase64Element(ocspValues, "EncapsulatedOCSPValue", response);
				element.AppendChild(ocspValues);
			}

			return element;
		}

		/// <summary>
		/// Returns the certificates, CRLs and OCSP responses already encapsulated in the
		/// unsigned properties, as the Base64 encoding of their contents.
		/// </summary>
		private static HashSet<string> GetEncapsulatedValues(XmlElement signature)
		{
			HashSet<string> values = new HashSet<string>();
			XmlElement unsignedProperties = FindUnsignedSignatureProperties(signature);
			if (unsignedProperties == null)
				return values;

			// All descendants are searched, so values nested in TimeStampValidationData, whose
			// children use the 1.3.2 namespace, are found too.
			foreach (XmlNode node in unsignedProperties.GetElementsByTagName("*"))
			{
				if (node.NamespaceURI != XadesNamespaceUrl)
					continue;
				if (node.LocalName != "EncapsulatedX509Certificate" && node.LocalName != "EncapsulatedCRLValue"
					&& node.LocalName != "EncapsulatedOCSPValue")
					continue;
				try
				{
					// Decoding and re-encoding normalizes the text; Base64 with line breaks
					// therefore matches the compact encoding produced by Convert.ToBase64String.
					values.Add(Convert.ToBase64String(Convert.FromBase64String(node.InnerText.Trim())));
				}
				catch (FormatException)
				{
					// Malformed values are kept out of the recorded set
				}
			}

			return values;
		}

		// The full certificate chain of the certificate: the extra certificates and the
		// system store, with revocation checking disabled
		private static List<X509Certificate2> BuildChain(X509Certificate2 certificate, List<X509Certificate2> extraCertificates)
		{
			List<X509Certificate2> chain = new List<X509Certificate2>();
			using (X509Chain x509Chain = new X509Chain())
			{
				// Revocation checking is disabled so that chain building makes no revocation
				// requests; revocation data is fetched separately by AddChain.
				x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				foreach (X509Certificate2 extraCertificate in extraCertificates)
					x509Chain.ChainPolicy.ExtraStore.Add(extraCertificate);

				// The result of Build is not checked; whatever ChainElements holds is used.
				x509Chain.Build(certificate);
				foreach (X509ChainElement element in x509Chain.ChainElements)
					chain.Add(new X509Certificate2(element.Certificate.RawData));
			}
			// Fallback so the caller always receives at least the certificate itself.
			if (chain.Count == 0)
				chain.Add(certificate);
			return chain;
		}

		// Subject and issuer names are the same
		private static bool IsSelfSigned(X509Certificate2 certificate)
		{
			// Compares the DER-encoded names byte for byte; AddChain uses this to skip revocation
			// lookups for roots.
			return Arrays.AreEqual(certificate.SubjectName.RawData, certificate.IssuerName.RawData);
		}

		// RevocationValues accept only a full OcspResponse, not the bare BasicOCSPResponse
		private static byte[] WrapBasicOcspResponse(byte[] basicResponse)
		{
			// Status Successful and response type id-pkix-ocsp-basic wrap the basic response bytes
			// unchanged.
			OcspResponse response = new OcspResponse(new OcspResponseStatus(OcspResponseStatus.Successful),
				new ResponseBytes(OcspObjectIdentifiers.PkixOcspBasic, new DerOctetString(basicResponse)));
			return response.GetDerEncoded();
		}

		private static byte[] DownloadCrl(string url, int maxCrlSize)
		{
			if (url == null)
				return null;
			try
			{
				byte[] crl = CrlEncoding.ToDer(HttpTransport.Get(new Uri(url), CrlDownloadTimeout));
				// The size limit applies to the DER bytes; a larger CRL is dropped rather than
				// truncated.
				if (crl.Length > maxCrlSize)
					return null;
				// The parsed object is discarded; parsing only ensures that malformed bytes are
				// not embedded.
				new X509Crl(CertificateList.GetInstance(Asn1Object.FromByteArray(crl)));
				return crl;
			}
			catch (Exception)
			{
				// Any download or parsing failure yields null, so a missing CRL does not abort the
				// operation.
				return null;
			}
		}

		/// <summary>
		/// Returns (and creates, if needed) the UnsignedSignatureProperties element of the
		/// signature.
		/// </summary>
		private static XmlElement GetUnsignedSignatureProperties(XmlElement signature)
		{
			// The first QualifyingProperties found anywhere below the signature is used.
			XmlElement qualifyingProperties = FindQualifyingProperties(signature);
			if (qualifyingProperties == null)
				throw new CryptographicException("The signature is not a XAdES signature (QualifyingProperties not found).");

			XmlElement unsignedProperties = GetChild(qualifyingProperties, "UnsignedProperties", XadesNamespaceUrl);
			if (unsignedProperties == null)
			{
				unsignedProperties = signature.OwnerDocument.CreateElement(XadesPrefix, "UnsignedProperties", XadesNamespaceUrl);
				qualifyingProperties.AppendChild(unsignedProperties);
			}
			XmlElement unsignedSignatureProperties = GetChild(unsignedProperties, "UnsignedSignatureProperties", XadesNamespaceUrl);
			if (unsignedSignatureProperties == null)
			{
				unsignedSignatureProperties = signature.OwnerDocument.CreateElement(XadesPrefix, "UnsignedSignatureProperties", XadesNamespaceUrl);
				// Prepended so it precedes any other child of UnsignedProperties, as the XAdES
				// schema orders them.
				unsignedProperties.PrependChild(unsignedSignatureProperties);
			}
			return unsignedSignatureProperties;
		}

		/// <summary>
		/// Read-only counterpart of GetUnsignedSignatureProperties that never creates elements.
		/// </summary>
		private static XmlElement FindUnsignedSignatureProperties(XmlElement signature)
		{
			XmlElement qualifyingProperties = FindQualifyingProperties(signature);
			if (qualifyingProperties == null)
				return null;
			XmlElement unsignedProperties = GetChild(qualifyingProperties, "UnsignedProperties", XadesNamespaceUrl);
			return unsignedProperties != null
				? GetChild(unsignedProperties, "UnsignedSignatureProperties", XadesNamespaceUrl)
				: null;
		}

		private static XmlElement FindQualifyingProperties(XmlElement signature)
		{
			// Returns the first match in document order among all descendants, or null.
			foreach (object node in signature.GetElementsByTagName("QualifyingProperties", XadesNamespaceUrl))
				return (XmlElement)node;
			return null;
		}

		private static byte[] Canonicalize(XmlElement element)
		{
			// The element is canonicalized alone, so ancestor namespaces are not added; exclusive
			// C14N renders only the namespaces the element visibly uses.
			XmlDocument document = new XmlDocument { PreserveWhitespace = true };
			document.AppendChild(document.ImportNode(element, true));
			XmlDsigExcC14NTransform transform = new XmlDsigExcC14NTransform();
			transform.LoadInput(document);
			return ReadAll((Stream)transform.GetOutput(typeof(Stream)));
		}

		private static Transform CreateCanonicalizationTransform(string algorithm)
		{
			// Only the four canonicalization URIs are supported, with or without comments.
			switch (algorithm)
			{
				case SignedXml.XmlDsigCanonicalizationUrl:
					return new XmlDsigC14NTransform();
				case SignedXml.XmlDsigCanonicalizationWithCommentsUrl:
					return new XmlDsigC14NWithCommentsTransform();
				case SignedXml.XmlDsigExcC14NTransformUrl:
					return new XmlDsigExcC14NTransform();
				case SignedXml.XmlDsigExcC14NWithCommentsTransformUrl:
					return new XmlDsigExcC14NWithCommentsTransform();
				default:
					throw new CryptographicException("Unsupported canonicalization method: " + algorithm);
			}
		}

		private static bool IsAllowedTransform(XmlElement transform)
		{
			string algorithm = transform.GetAttribute("Algorithm");
			// An XPath transform is accepted only if its first XPath child has exactly the
			// signature-excluding expression with "ds" bound to the XMLDSig namespace; with no
			// XPath child it is rejected.
			if (algorithm == SignedXml.XmlDsigXPathTransformUrl)
			{
				foreach (object node in transform.ChildNodes)
				{
					XmlElement xpath = node as XmlElement;
					if (xpath == null || xpath.LocalName != "XPath")
						continue;
					return xpath.InnerText.Trim() == "not(ancestor-or-self::ds:Signature)"
						&& xpath.GetNamespaceOfPrefix("ds") == SignedXml.XmlDsigNamespaceUrl;
				}
				return false;
			}

			// Besides XPath, only the four canonicalizations and the enveloped-signature transform
			// are allowed; any other algorithm is rejected.
			return algorithm == SignedXml.XmlDsigCanonicalizationUrl
				|| algorithm == SignedXml.XmlDsigCanonicalizationWithCommentsUrl
				|| algorithm == SignedXml.XmlDsigExcC14NTransformUrl
				|| algorithm == SignedXml.XmlDsigExcC14NWithCommentsTransformUrl
				|| algorithm == SignedXml.XmlDsigEnvelopedSignatureTransformUrl;
		}

		// Exactly one element of the original document with that Id, to avoid duplicated ids
		private static XmlElement FindUniqueElementById(XmlDocument document, string id)
		{
			XmlElement result = null;
			foreach (object node in document.GetElementsByTagName("*"))
			{
				XmlElement element = node as XmlElement;
				if (element == null)
					continue;
				// Three attribute spellings are checked; if two elements carry "a1", one as Id and
				// one as id, the second match returns null.
				if (element.GetAttribute("Id") == id || element.GetAttribute("ID") == id || element.GetAttribute("id") == id)
				{
					if (result != null)
						return null;
					result = element;
				}
			}
			return result;
		}

		// Re-reads a document including its DTD through a conforming reader, which expands
		// internal entities and default attribute values as consumers of the resulting
		// content expect them
		private static XmlDocument ParseWithConformingReader(XmlDocument document)
		{
			XmlDocument result = new XmlDocument { PreserveWhitespace = true };
			// DTD processing is on so internal entities and default attributes are expanded, while
			// the null resolver keeps external resources from being loaded.
			XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
			using (StringReader text = new StringReader(document.OuterXml))
			using (XmlReader reader = XmlReader.Create(text, settings))
				result.Load(reader);
			return result;
		}

		// The comment nodes are not part of the referenced data
		private static void RemoveComments(XmlDocument document)
		{
			// The node list is evaluated lazily; Count reads it whole before any node is removed.
			XmlNodeList comments = document.SelectNodes("//comment()");
			// Removing from the end leaves the earlier indexes of the list valid.
			for (int i = comments.Count - 1; i >= 0; i--)
				comments[i].ParentNode.RemoveChild(comments[i]);
		}

		/// <summary>
		/// Searches direct children only and returns the first element with the given name and
		/// namespace.
		/// </summary>
		private static XmlElement GetChild(XmlElement parent, string localName, string namespaceUrl)
		{
			foreach (object node in parent.ChildNodes)
			{
				XmlElement element = node as XmlElement;
				if (element != null && element.LocalName == localName && element.NamespaceURI == namespaceUrl)
					return element;
			}
			return null;
		}

		private static void AppendBase64Element(XmlElement parent, string localName, byte[] value)
		{
			// Every encapsulated value uses the xades prefix and the 1.3.2 namespace.
			XmlElement element = parent.OwnerDocument.CreateElement(XadesPrefix, localName, XadesNamespaceUrl);
			element.InnerText = Convert.ToBase64String(value);
			parent.AppendChild(element);
		}

		private static void Write(Stream stream, byte[] data)
		{
			stream.Write(data, 0, data.Length);
		}

		private static byte[] ReadAll(Stream stream)
		{
			// The input stream is disposed here, so callers must not reuse it.
			using (stream)
			using (MemoryStream memoryStream = new MemoryStream())
			{
				stream.CopyTo(memoryStream);
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Accumulates the validation values for one output element, keeping insertion order and
		/// skipping duplicates.
		/// </summary>
		private sealed class ValidationData
		{
			internal List<X509Certificate2> Certificates { get; } = new List<X509Certificate2>();
			internal List<byte[]> Crls { get; } = new List<byte[]>();
			internal List<byte[]> OcspResponses { get; } = new List<byte[]>();
			internal bool HasRevocationData { get { return Crls.Count > 0 || OcspResponses.Count > 0; } }

			// The validation data of the certificate chain of a time-stamp, at the level of
			// the signature
			internal void AddTimestampChain(byte[] token, XadesLtvLevel ltvLevel, int maxCrlSize)
			{
				SignedCms cms = new SignedCms();
				cms.Decode(token);
				// Only the first signer is used; a token without a signer certificate adds
				// nothing.
				if (cms.SignerInfos.Count == 0 || cms.SignerInfos[0].Certificate == null)
					return;
				List<X509Certificate2> embedded = new List<X509Certificate2>();
				// Certificates embedded in the token serve as the extra store for its chain.
				foreach (X509Certificate2 certificate in cms.Certificates)
					embedded.Add(certificate);
				AddChain(BuildChain(cms.SignerInfos[0].Certificate, embedded), ltvLevel, maxCrlSize);
			}

			internal void AddChain(List<X509Certificate2> chain, XadesLtvLevel ltvLevel, int maxCrlSize)
			{
				X509CertificateParser parser = new X509CertificateParser();
				// Chains are leaf first, so the issuer of chain[i] is chain[i + 1]; the last
				// element gets no revocation data.
				for (int i = 0; i < chain.Count; i++)
				{
					X509Certificate2 certificate = chain[i];
					// A certificate already recorded is skipped together with its revocation
					// lookups, so intermediates shared by the signer and time-stamp chains are
					// fetched once.
					if (Certificates.Exists(existing => existing.Thumbprint == certificate.Thumbprint))
						continue;
					Certificates.Add(certificate);

					X509Certificate2 issuer = i + 1 < chain.Count ? chain[i + 1] : null;
					// Self-signed certificates and the chain's top certificate have no issuer to
					// check against and get no revocation data.
					if (issuer == null || IsSelfSigned(certificate))
						continue;

					bool hasOcsp = false;
					if (ltvLevel == XadesLtvLevel.IncludeCrlAndOcsp || ltvLevel == XadesLtvLevel.IncludeOcspOnly)
					{
						byte[] response = null;
						try
						{
							// Both certificates are parsed into the BouncyCastle form that
							// GetOcspResponse takes; a failure leaves response null.
							response = DigitalCertificate.GetOcspResponse(parser.ReadCertificate(certificate.RawData),
								parser.ReadCertificate(issuer.RawData));
						}
						catch (Exception)
						{
							// Certificates without an OCSP service are recovered by CRL
						}
						if (response != null)
						{
							// Stored wrapped because the basic response alone is not a valid OCSP
							// value here.
							AddUnique(OcspResponses, WrapBasicOcspResponse(response));
							hasOcsp = true;
						}
					}
					// With IncludeOcspOnly and a chain of leaf, intermediate and root, a leaf with
					// an OCSP response gets no CRL, the intermediate always gets one, and the root
					// gets none.
					if (ltvLevel == XadesLtvLevel.IncludeCrl || ltvLevel == XadesLtvLevel.IncludeCrlAndOcsp
						|| (ltvLevel == XadesLtvLevel.IncludeOcspOnly && (i > 0 || !hasOcsp)))
					{
						// A null URL makes DownloadCrl return null, so certificates without a
						// distribution point add no CRL.
						byte[] crl = DownloadCrl(DigitalCertificate.GetCrlUrl(certificate, false), maxCrlSize);
						if (crl != null)
							AddUnique(Crls, crl);
					}
				}
			}

			private static void AddUnique(List<byte[]> values, byte[] value)
			{
				foreach (byte[] existing in values)
				{
					// Duplicates are found by byte-for-byte comparison with a linear scan.
					if (Arrays.AreEqual(existing, value))
						return;
				}
				values.Add(value);
			}
		}
	}
}
