using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

using MiroDor.Certificates;

namespace MiroDor.Xml
{
	/// <summary>
	/// Enveloped XML signatures: the <c>&lt;Signature&gt;</c> element is added directly to the document element
	/// (co-signing, when signatures already exist). All code below relies on the .NET XML Digital Signature
	/// implementation (<see cref="System.Security.Cryptography.Xml.SignedXml"/>).
	/// </summary>
	public class XmlSignature
	{
		/// <summary>
		/// Constructor; the serial number license must be valid.
		/// </summary>
		/// <param name="librarySerialNumberLicense">Library license (serial number)</param>
		/// <exception cref="System.Exception">Incorrect license information or validation error</exception>
		public XmlSignature(string librarySerialNumberLicense)
		{
			Licensing.CheckLicense(librarySerialNumberLicense);
			// RSA signature descriptions are registered before any signing or verification creates
			// a SignedXml.
			XmlSignatureHelper.RegisterRsaSignatureDescriptions();
			IncludeKeyInfo = true;
			IncludeSignatureCertificate = true;
			PreserveWhitespace = true;
			SignatureType = XmlSignatureType.Default;
			HashAlgorithm = HashAlgorithm.SHA256;
		}

		/// <summary>
		/// Certificate (private key) used to sign
		/// </summary>
		public X509Certificate2 DigitalSignatureCertificate { get; set; }

		/// <summary>
		/// Includes the &lt;KeyValue&gt; clause in the &lt;KeyInfo&gt; section (RSA keys only; the default)
		/// </summary>
		public bool IncludeKeyInfo { get; set; }

		/// <summary>
		/// Includes the certificate (&lt;X509Data&gt;) in the &lt;KeyInfo&gt; section (the default)
		/// </summary>
		public bool IncludeSignatureCertificate { get; set; }

		/// <summary>
		/// Loads the input document preserving white spaces (the default). Changing it can invalidate the signature
		/// </summary>
		public bool PreserveWhitespace { get; set; }

		/// <summary>
		/// Type (form) of the XML signature; default is .NET's inclusive XML canonicalization (relative to the document element), comments are not included
		/// </summary>
		public XmlSignatureType SignatureType { get; set; }
		/// <summary>
		/// Hash algorithm of the signature; default is SHA256
		/// </summary>
		public HashAlgorithm HashAlgorithm { get; set; }

		#region Public methods

		/// <summary>
		/// Gets the number of signatures in the given XML document
		/// </summary>
		/// <param name="inputFile">File name</param>
		/// <returns>Number of signatures (zero when no signature exists)</returns>
		public int GetNumberOfSignatures(string inputFile)
		{
			return XmlSignatureHelper.GetSignatureElements(
				XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace)).Count;
		}

		/// <summary>
		/// Gets the number of signatures in the given XML document
		/// </summary>
		/// <param name="inputFile">Stream</param>
		/// <returns>Number of signatures (zero when no signature exists)</returns>
		public int GetNumberOfSignatures(Stream inputFile)
		{
			return XmlSignatureHelper.GetSignatureElements(
				XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace)).Count;
		}

		/// <summary>
		/// Gets the certificate of the first signature
		/// </summary>
		/// <param name="inputFile">File name</param>
		/// <returns>Certificate</returns>
		public X509Certificate2 GetDigitalSignatureCertificate(string inputFile)
		{
			return GetDigitalSignatureCertificate(inputFile, 0);
		}

		/// <summary>
		/// Gets the certificate of the first signature
		/// </summary>
		/// <param name="inputFile">Stream</param>
		/// <returns>Certificate</returns>
		public X509Certificate2 GetDigitalSignatureCertificate(Stream inputFile)
		{
			return GetDigitalSignatureCertificate(inputFile, 0);
		}

		/// <summary>
		/// Gets the certificate of the selected signature
		/// </summary>
		/// <param name="inputFile">File name</param>
		/// <param name="signatureIndex">Index (0-based) of signatures</param>
		/// <returns>Certificate found; null if the signature includes only the key value or no certificate</returns>
		public X509Certificate2 GetDigitalSignatureCertificate(string inputFile, int signatureIndex)
		{
			return XmlSignatureHelper.GetSignatureCertificate(
				XmlSignatureHelper.GetSignatureElement(
					XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace), signatureIndex));
		}

		/// <summary>
		/// Gets the certificate of the selected signature
		/// </summary>
		/// <param name="inputFile">Stream</param>
		/// <param name="signatureIndex">Index of signatures</param>
		/// <returns>Certificate found; null if the signature includes only the key value or no certificate</returns>
		public X509Certificate2 GetDigitalSignatureCertificate(Stream inputFile, int signatureIndex)
		{
			return XmlSignatureHelper.GetSignatureCertificate(
				XmlSignatureHelper.GetSignatureElement(
					XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace), signatureIndex));
		}

		/// <summary>
		/// Gets the signature algorithm of the first signature
		/// </summary>
		/// <param name="inputFile">File name</param>
		/// <returns>Signature algorithm URI</returns>
		public string GetSignatureAlgorithm(string inputFile)
		{
			XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace);
			return XmlSignatureHelper.GetSignatureAlgorithm(document,
				XmlSignatureHelper.GetSignatureElement(document, 0));
		}

		/// <summary>
		/// Gets the signature algorithm of the first signature
		/// </summary>
		/// <param name="inputFile">Stream</param>
		/// <returns>Signature algorithm URI</returns>
		public string GetSignatureAlgorithm(Stream inputFile)
		{
			XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace);
			return XmlSignatureHelper.GetSignatureAlgorithm(document,
				XmlSignatureHelper.GetSignatureElement(document, 0));
		}

		/// <summary>
		/// Verifies all the signatures in the given document (the self-contained certificate, when present)
		/// </summary>
		/// <param name="inputFile">File name</param>
		/// <returns>True when all signatures are valid</returns>
		/// <exception cref="System.ArgumentException">No signature found</exception>
		/// <exception cref="System.NotSupportedException">Certificate not found</exception>
		public bool VerifyDigitalSignature(string inputFile)
		{
			Licensing.ShowDemoMessage();
			return XmlSignatureHelper.VerifyAllSignatures(
				XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace));
		}

		/// <summary>
		/// Verifies all the signatures in the given document (the self-contained certificate, when present)
		/// </summary>
		/// <param name="inputFile">Stream</param>
		/// <returns>True when all signatures are valid</returns>
		/// <exception cref="System.ArgumentException">No signature found</exception>
		/// <exception cref="System.NotSupportedException">Certificate not found</exception>
		public bool VerifyDigitalSignature(Stream inputFile)
		{
			Licensing.ShowDemoMessage();
			return XmlSignatureHelper.VerifyAllSignatures(
				XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace));
		}

		/// <summary>
		/// Verifies the selected signature in the given document (the self-contained certificate, when present)
		/// </summary>
		/// <param name="inputFile">File name</param>
		/// <param name="signatureIndex">Index (0-based) of signatures</param>
		/// <returns>True if the signature is valid</returns>
		/// <exception cref="System.NotSupportedException">Certificate not found</exception>
		public bool VerifyDigitalSignature(string inputFile, int signatureIndex)
		{
			Licensing.ShowDemoMessage();
			XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace);
			return XmlSignatureHelper.VerifySignature(document,
				XmlSignatureHelper.GetSignatureElement(document, signatureIndex), null);
		}

		/// <summary>
		/// Verifies the selected signature in the given XML document (the self-contained certificate, when present)
		/// </summary>
		/// <param name="inputFile">Stream</param>
		/// <param name="signatureIndex">Index (0-based) of signatures</param>
		/// <returns>True if the signature is valid</returns>
		/// <exception cref="System.NotSupportedException">Certificate not found</exception>
		public bool VerifyDigitalSignature(Stream inputFile, int signatureIndex)
		{
			Licensing.ShowDemoMessage();
			XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace);
			return XmlSignatureHelper.VerifySignature(document,
				XmlSignatureHelper.GetSignatureElement(document, signatureIndex), null);
		}

		/// <summary>
		/// Verifies the signatures of the given document with the given certificate (public key)
		/// </summary>
		/// <param name="inputFile">File name</param>
		/// <param name="certificate">Public key certificate of the signer</param>
		/// <returns>True when at least one signature is valid</returns>
		/// <exception cref="System.ArgumentException">No signature found</exception>
		public bool VerifyDigitalSignature(string inputFile, X509Certificate2 certificate)
		{
			Licensing.ShowDemoMessage();
			return XmlSignatureHelper.VerifyAnySignatureWithCertificate(
				XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace), certificate);
		}

		/// <summary>
		/// Verifies the signatures of the given document with the given certificate (public key)
		/// </summary>
		/// <param name="inputFile">Stream</param>
		/// <param name="certificate">Public key certificate of the signer</param>
		/// <returns>True when at least one signature is valid</returns>
		/// <exception cref="System.ArgumentException">No signature found</exception>
		public bool VerifyDigitalSignature(Stream inputFile, X509Certificate2 certificate)
		{
			Licensing.ShowDemoMessage();
			return XmlSignatureHelper.VerifyAnySignatureWithCertificate(
				XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace), certificate);
		}

		/// <summary>
		/// Applies (co-signs) an enveloped XML signature to the input file and stores the result in the output file
		/// </summary>
		/// <param name="inputFile">Input file</param>
		/// <param name="outputFile">Output file</param>
		/// <exception cref="System.IO.FileNotFoundException">Input file not found</exception>
		/// <exception cref="System.NullReferenceException">Certificate not set</exception>
		public void ApplyDigitalSignature(string inputFile, string outputFile)
		{
			try
			{
				// Checked before signing so a missing input file fails early with
				// FileNotFoundException.
				if (!File.Exists(inputFile))
					throw new FileNotFoundException();
				if (DigitalSignatureCertificate == null)
					throw new System.NullReferenceException("Digital certificate is not set.");

				// Logs on to the token and checks the key type before the document is loaded, so
				// an unsupported key fails before any work.
				PrepareSigning();

				XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, PreserveWhitespace);
				AddSignature(document);
				document.Save(outputFile);
			}
			catch
			{
				// On any failure the output file is removed and the exception is rethrown
				// unchanged.
				XmlSignatureHelper.DeleteOutputAfterError(inputFile, outputFile);
				throw;
			}
			finally
			{
				// Runs on success and failure so a provider taken for this call is not left behind
				// for a later signing.
				DigitalCertificate.ReleaseExternalSignatureProvider();
			}
		}

		/// <summary>
		/// Applies (co-signs) an enveloped XML signature to the input stream and stores the result in the output stream
		/// </summary>
		/// <param name="inputStream">Input stream</param>
		/// <param name="outputStream">Output stream; the result document is saved here only after the signature is created</param>
		/// <exception cref="System.NullReferenceException">Certificate not set</exception>
		public void ApplyDigitalSignature(Stream inputStream, Stream outputStream)
		{
			try
			{
				if (DigitalSignatureCertificate == null)
					throw new NullReferenceException("Digital certificate is not set.");

				PrepareSigning();

				XmlDocument document = XmlSignatureHelper.LoadDocument(inputStream, PreserveWhitespace);
				AddSignature(document);
				// The output stream is written only after the signature is added, so a failure
				// leaves it untouched; the stream overload deletes nothing.
				document.Save(outputStream);
			}
			finally
			{
				DigitalCertificate.ReleaseExternalSignatureProvider();
			}
		}

		#endregion

		private void PrepareSigning()
		{
			Licensing.ShowDemoMessage();
			DigitalCertificate.LogOnEToken(DigitalSignatureCertificate);

			// Keys other than RSA and EC are rejected here with ArgumentException.
			if (new Oid(DigitalSignatureCertificate.GetKeyAlgorithm()).FriendlyName != "RSA" &&
				!XmlEcdsaSupport.IsEcCertificate(DigitalSignatureCertificate))
				throw new System.ArgumentException("Algorithm not supported (RSA or ECDSA keys only).");
		}

		/// <summary>
		/// Creates and adds the enveloped signature (&lt;Signature&gt; element) to the document element
		/// </summary>
		private void AddSignature(XmlDocument document)
		{
			// Runs before any signature is computed, so a document that may not be co-signed is
			// refused unchanged.
			XmlSignatureHelper.EnsureCoSigningAllowed(document);

			string signatureMethodUrl;
			string digestMethodUrl;
			XmlSignatureHelper.GetAlgorithmUris(HashAlgorithm, DigitalSignatureCertificate,
				out signatureMethodUrl, out digestMethodUrl);

			Transform canonicalizationMethod = CreateCanonicalizationTransform();

			// Exclusive canonicalization methods use an own canonicalization context;
			// inclusive methods use the normalized document itself.
			XmlDocument normalized = XmlSignatureHelper.CreateNormalizedCopy(document, true);
			SignedXml signedXml = XmlSignatureHelper.IsExclusiveCanonicalization(canonicalizationMethod.Algorithm)
				? new SignedXml(XmlSignatureHelper.CreateCanonicalizationContext(normalized.DocumentElement))
				: new SignedXml(normalized);

			// A provider is taken for this signature only; ReleaseExternalSignatureProvider in the
			// public methods clears it afterwards.
			IExternalSignature externalProvider = DigitalCertificate.TakeExternalSignatureProvider();
			// With an external signature provider, a public-key-only key is used (the signature
			// value is replaced with the provider's output); otherwise the private key is used.
			signedXml.SigningKey = externalProvider != null ?
				XmlExternalSigning.CreatePlaceholderKey(DigitalSignatureCertificate) :
				GetSigningKey();
			signedXml.SignedInfo.SignatureMethod = signatureMethodUrl;
			if (IncludeKeyInfo || IncludeSignatureCertificate)
				signedXml.KeyInfo = CreateKeyInfo(signedXml.SigningKey);
			signedXml.SignedInfo.CanonicalizationMethod = canonicalizationMethod.Algorithm;

			// An empty URI references the whole document, so the enveloped signature covers the
			// document element.
			Reference reference = new Reference
			{
				Uri = String.Empty,
				DigestMethod = digestMethodUrl
			};
			// Order matters: existing signatures are removed before canonicalization, so adding
			// this or later co-signatures does not change the digest.
			reference.AddTransform(XmlSignatureHelper.CreateExcludeSignaturesTransform());
			reference.AddTransform(canonicalizationMethod);
			signedXml.AddReference(reference);

			// A fresh Id per signature keeps co-signatures on the same document distinguishable.
			signedXml.Signature.Id = "Signature-" + XmlSignatureHelper.NewSignatureId();
			signedXml.ComputeSignature();

			// Must follow ComputeSignature, which fills SignedInfo and the digests that the
			// provider then signs.
			if (externalProvider != null)
				XmlExternalSigning.ApplyExternalSignature(signedXml, DigitalSignatureCertificate,
					externalProvider, signatureMethodUrl, normalized.DocumentElement);

			// Appended as the last child of the document element, after any earlier signatures.
			document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
		}

		/// <summary>
		/// Canonicalization method of the Reference's transform chain, chosen by the signature type
		/// </summary>
		private Transform CreateCanonicalizationTransform()
		{
			switch (SignatureType)
			{
				case XmlSignatureType.DefaultWithComments:
					return new XmlDsigC14NWithCommentsTransform();
				case XmlSignatureType.Exclusive:
					return new XmlDsigExcC14NTransform();
				case XmlSignatureType.ExclusiveWithComments:
					return new XmlDsigExcC14NWithCommentsTransform();
				default:
					return new XmlDsigC14NTransform();
			}
		}

		/// <summary>
		/// Private (signing) key of the certificate, of the type matching the certificate's key algorithm
		/// </summary>
		private AsymmetricAlgorithm GetSigningKey()
		{
			if (XmlEcdsaSupport.IsEcCertificate(DigitalSignatureCertificate))
				return XmlEcdsaSupport.GetSigningKey(DigitalSignatureCertificate);

			try
			{
				// Copies the RSA key into an ephemeral PROV_RSA_AES provider that is not
				// persisted; when the key cannot be exported, as on a token, the catch falls back
				// to the certificate's own key.
				string xmlKey = DigitalSignatureCertificate.PrivateKey.ToXmlString(true);
				var key = new RSACryptoServiceProvider(new CspParameters(24)) // PROV_RSA_AES
				{
					PersistKeyInCsp = false
				};
				key.FromXmlString(xmlKey);
				return key;
			}
			catch (Exception)
			{
				return DigitalSignatureCertificate.GetRSAPrivateKey();
			}
		}

		/// <summary>
		/// Creates the &lt;KeyInfo&gt; section from the library's settings (key value and/or certificate)
		/// </summary>
		private KeyInfo CreateKeyInfo(AsymmetricAlgorithm signingKey)
		{
			KeyInfo keyInfo = new KeyInfo();
			RSA rsaKey = signingKey as RSA;

			// KeyValue is added only for RSA keys; for ECDSA the certificate is embedded instead
			// so a verifier still gets the public key.
			if (IncludeKeyInfo && rsaKey != null)
				keyInfo.AddClause(new RSAKeyValue(rsaKey));
			if (IncludeSignatureCertificate ||
				(IncludeKeyInfo && rsaKey == null)) // ECDSA has no KeyValue element in XML Digital Signature
				keyInfo.AddClause(new KeyInfoX509Data(DigitalSignatureCertificate.GetRawCertData()));

			return keyInfo;
		}
	}
}
