using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using MiroDor.Certificates;
using MiroDor.Timestamping;
using MiroDor.Xml;

namespace MiroDor.Asic
{
	/// <summary>
	/// ASiC-E (Associated Signature Containers; ETSI TS 102 918 version 1.2.1) signature service.
	/// </summary>
	/// <remarks>
	/// An ASiC-E container is a ZIP file in the Open Document Format packaging format, containing the signed
	/// data files (in the root folder or subfolders) and the signature files (*.xml, the XAdES signatures)
	/// in the 'META-INF' folder. Each signature file holds XAdES signatures (ETSI TS 101 903),
	/// whose ds:Reference elements point to the data files of the container (detached content).
	/// The supported XAdES signature formats are XAdES-B, XAdES-T, XAdES-LT and XAdES-LTA.
	/// </remarks>
	public class AsicSignature
	{
		/// <summary>
		/// Used as the default for MaxCrlSize (1048576 bytes = 1024 * 1024).
		/// </summary>
		private const int DefaultMaxCrlSize = 1048576; // 1 MB

		private XadesSignaturePolicy _signaturePolicy;

		/// <summary>
		/// Initializes a new instance by the specified library serial number license code.
		/// </summary>
		/// <param name="librarySerialNumberLicense">The license code of the library.</param>
		public AsicSignature(string librarySerialNumberLicense)
		{
			// The license is checked before any defaults are set, so an invalid code stops
			// construction.
			Licensing.CheckLicense(librarySerialNumberLicense);
			SignatureStandard = XadesSignatureStandard.XadesB;
			TimeStamping = new TimestampSettings();
			LtvLevel = XadesLtvLevel.IncludeOcspOnly;
			MaxCrlSize = DefaultMaxCrlSize;
			HashAlgorithm = HashAlgorithm.SHA256;
			CommitmentType = XadesCommitmentType.None;
		}

		/// <summary>
		/// Gets or sets the certificate to use for digital signature computation.
		/// </summary>
		public X509Certificate2 DigitalSignatureCertificate { get; set; }

		/// <summary>
		/// Gets or sets the XAdES signature standard to create (XAdES-B, XAdES-T, XAdES-LT or XAdES-LTA).
		/// </summary>
		public XadesSignatureStandard SignatureStandard { get; set; }

		/// <summary>
		/// Gets or sets the settings of the time-stamp service (required for XAdES-T, XAdES-LT and XAdES-LTA).
		/// </summary>
		public TimestampSettings TimeStamping { get; set; }

		/// <summary>
		/// Gets or sets the level of the OCSP responses and CRLs embedded in XAdES-LT and XAdES-LTA signatures.
		/// </summary>
		public XadesLtvLevel LtvLevel { get; set; }

		/// <summary>
		/// Gets or sets the maximum size of a single CRL (in bytes) embedded in the signature file.
		/// </summary>
		public int MaxCrlSize { get; set; }

		/// <summary>
		/// Gets or sets the hash algorithm used for the XAdES references and signature.
		/// </summary>
		public HashAlgorithm HashAlgorithm { get; set; }

		/// <summary>
		/// Gets or sets the commitment type indication added to the signed properties.
		/// </summary>
		public XadesCommitmentType CommitmentType { get; set; }

		/// <summary>
		/// Gets or sets the signature production place.
		/// </summary>
		public XadesProductionPlace SignatureProductionPlace { get; set; }

		private bool HasTimestampServer
		{
			get { return (TimeStamping != null) && (TimeStamping.ServerUrl != null); }
		}

		/// <summary>
		/// Sets the signature policy identifier to be added to the signed properties.
		/// </summary>
		/// <param name="policyIdentifier">The identifier of the signature policy (URI or OID).</param>
		/// <param name="policyHash">The hash of the signature policy document.</param>
		/// <param name="policyDigestAlgorithm">The digest algorithm URI of the policy hash.</param>
		/// <param name="policyUrl">The URL of the signature policy document (optional).</param>
		public void SetSignaturePolicyInformation(string policyIdentifier, byte[] policyHash, string policyDigestAlgorithm, string policyUrl)
		{
			_signaturePolicy = XadesSignaturePolicy.Create(policyIdentifier, policyHash, policyDigestAlgorithm, policyUrl);
		}

		/// <summary>
		/// Creates an ASiC-E container with the specified data files (no signature is added).
		/// </summary>
		/// <param name="dataFiles">The data files to add to the container.</param>
		/// <param name="outputContainer">The file path of the output container.</param>
		public void CreateContainer(string[] dataFiles, string outputContainer)
		{
			// The data file that the output names, if any: an error must not delete it.
			string dataFileAsOutput = null;
			try
			{
				if ((dataFiles == null) || (dataFiles.Length == 0))
				{
					throw new ArgumentException("At least one file must be signed.");
				}
				List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
				foreach (string dataFile in dataFiles)
				{
					if (!File.Exists(dataFile))
					{
						throw new FileNotFoundException("The file to sign cannot be found.", dataFile);
					}
					// Each input is compared with the output path, so the output cannot overwrite
					// a file while it is still being read.
					if (XmlSignatureHelper.IsSameFile(dataFile, outputContainer))
					{
						dataFileAsOutput = dataFile;
						throw new ArgumentException("The output container must be different from the signed files.");
					}
					// Only the file name is kept, so two inputs with the same name in different
					// folders fail as duplicates in AsicContainer.Create.
					files.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(dataFile), File.ReadAllBytes(dataFile)));
				}
				File.WriteAllBytes(outputContainer, CreateContainer(files));
			}
			catch
			{
				// No input container exists here: the data file that the output names, if any, is
				// the input that the output must not be deleted as.
				XmlSignatureHelper.DeleteOutputAfterError(dataFileAsOutput, outputContainer);
				throw;
			}
			finally
			{
				DigitalCertificate.ReleaseExternalSignatureProvider();
			}
		}

		/// <summary>
		/// Creates an ASiC-E container with the specified data files (no signature is added).
		/// </summary>
		/// <param name="dataFiles">The data files to add to the container, given by file name and content.</param>
		/// <returns>The created container.</returns>
		public byte[] CreateContainer(IDictionary<string, byte[]> dataFiles)
		{
			if (dataFiles == null)
			{
				// Released here too, since this early throw never reaches the try/finally in the
				// private CreateContainer overload.
				DigitalCertificate.ReleaseExternalSignatureProvider();
				throw new ArgumentNullException("dataFiles");
			}
			// The cast sends the call to the private IEnumerable overload instead of back to this
			// public one.
			return CreateContainer((IEnumerable<KeyValuePair<string, byte[]>>)dataFiles);
		}

		/// <summary>
		/// Adds a signature to an ASiC-E container and saves the result to a file.
		/// </summary>
		/// <param name="inputContainer">The path of the input container.</param>
		/// <param name="outputContainer">The path of the output container.</param>
		public void AddSignature(string inputContainer, string outputContainer)
		{
			try
			{
				if (!File.Exists(inputContainer))
				{
					throw new FileNotFoundException("The container cannot be found.", inputContainer);
				}
				File.WriteAllBytes(outputContainer, AddSignature(File.ReadAllBytes(inputContainer)));
			}
			catch
			{
				XmlSignatureHelper.DeleteOutputAfterError(inputContainer, outputContainer);
				throw;
			}
			finally
			{
				DigitalCertificate.ReleaseExternalSignatureProvider();
			}
		}

		/// <summary>
		/// Adds a signature to an ASiC-E container.
		/// </summary>
		/// <param name="container">The input container.</param>
		/// <returns>The container with the added signature.</returns>
		public byte[] AddSignature(byte[] container)
		{
			try
			{
				CheckSigningSettings();
				AsicContainer asicContainer = AsicContainer.Load(container);
				if (asicContainer.DataFileNames.Count == 0)
				{
					throw new CryptographicException("The container has no files to sign.");
				}
				// The new signature covers only the data files; signature and metadata files
				// already in the container are not referenced.
				asicContainer.SetSignatureFile(asicContainer.NextSignatureFileName(), CreateSignatureFile(asicContainer));
				return asicContainer.Save();
			}
			finally
			{
				DigitalCertificate.ReleaseExternalSignatureProvider();
			}
		}

		/// <summary>
		/// Verifies all signatures of the specified ASiC-E container.
		/// </summary>
		/// <param name="container">The file path of the container to verify.</param>
		/// <returns>True if the signature(s) in the container are valid; otherwise false.</returns>
		public bool VerifyDigitalSignature(string container)
		{
			return VerifyDigitalSignature(ReadContainer(container));
		}

		/// <summary>
		/// Verifies all signatures of the specified ASiC-E container.
		/// </summary>
		/// <param name="container">The container to verify.</param>
		/// <returns>True if the signature(s) in the container are valid; otherwise false.</returns>
		public bool VerifyDigitalSignature(byte[] container)
		{
			Licensing.ShowDemoMessage();
			// With no certificate, every signature in every signature file must be valid.
			return Verify(AsicContainer.Load(container), null);
		}

		/// <summary>
		/// Verifies all signatures of the specified ASiC-E container using an already known certificate.
		/// </summary>
		/// <param name="container">The file path of the container to verify.</param>
		/// <param name="certificate">The certificate to verify.</param>
		/// <returns>True if the signature(s) in the container are valid; otherwise false.</returns>
		public bool VerifyDigitalSignature(string container, X509Certificate2 certificate)
		{
			return VerifyDigitalSignature(ReadContainer(container), certificate);
		}

		/// <summary>
		/// Verifies all signatures of the specified ASiC-E container using an already known certificate.
		/// </summary>
		/// <param name="container">The container to verify.</param>
		/// <param name="certificate">The certificate to verify.</param>
		/// <returns>True if the signature(s) in the container are valid; otherwise false.</returns>
		public bool VerifyDigitalSignature(byte[] container, X509Certificate2 certificate)
		{
			if (certificate == null)
			{
				throw new ArgumentNullException("certificate");
			}
			Licensing.ShowDemoMessage();
			// With a certificate, one valid signature from that certificate is enough (see
			// Verify).
			return Verify(AsicContainer.Load(container), certificate);
		}

		/// <summary>
		/// Gets the number of signatures in the specified ASiC-E container.
		/// </summary>
		/// <param name="container">The file path of the container.</param>
		/// <returns>The number of signatures.</returns>
		public int GetNumberOfSignatures(string container)
		{
			return GetNumberOfSignatures(ReadContainer(container));
		}

		/// <summary>
		/// Gets the number of signatures in the specified ASiC-E container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <returns>The number of signatures.</returns>
		public int GetNumberOfSignatures(byte[] container)
		{
			return GetSignatures(AsicContainer.Load(container)).Count;
		}

		/// <summary>
		/// Gets the certificate of the specified signature in an ASiC-E container.
		/// </summary>
		/// <param name="container">The file path of the container.</param>
		/// <param name="signatureIndex">The zero-based index of the signature.</param>
		/// <returns>The signature certificate.</returns>
		public X509Certificate2 GetDigitalSignatureCertificate(string container, int signatureIndex)
		{
			return GetDigitalSignatureCertificate(ReadContainer(container), signatureIndex);
		}

		/// <summary>
		/// Gets the certificate of the specified signature in an ASiC-E container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="signatureIndex">The zero-based index of the signature.</param>
		/// <returns>The signature certificate.</returns>
		public X509Certificate2 GetDigitalSignatureCertificate(byte[] container, int signatureIndex)
		{
			// Signatures are numbered across files in ordinal file-name order, then in document
			// order inside each file.
			List<XmlElement> signatures = GetSignatures(AsicContainer.Load(container));
			if (signatures.Count == 0)
			{
				throw new CryptographicException("Verification failed: No digital signature was found in the document.");
			}
			if ((signatureIndex < 0) || (signatureIndex >= signatures.Count))
			{
				throw new ArgumentOutOfRangeException("signatureIndex", "The signature index must be between 0 and " + (signatures.Count - 1) + ".");
			}
			return XmlSignatureHelper.GetSignatureCertificate(signatures[signatureIndex]);
		}

		/// <summary>
		/// Gets the names of the data files in the specified ASiC-E container.
		/// </summary>
		/// <param name="container">The file path of the container.</param>
		/// <returns>The data file names.</returns>
		public string[] GetDataFileNames(string container)
		{
			return GetDataFileNames(ReadContainer(container));
		}

		/// <summary>
		/// Gets the names of the data files in the specified ASiC-E container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <returns>The data file names.</returns>
		public string[] GetDataFileNames(byte[] container)
		{
			return AsicContainer.Load(container).DataFileNames.ToArray();
		}

		/// <summary>
		/// Extracts a data file from an ASiC-E container.
		/// </summary>
		/// <param name="container">The file path of the container.</param>
		/// <param name="dataFileName">The name of the data file (as returned by the GetDataFileNames method).</param>
		/// <returns>The content of the data file.</returns>
		public byte[] ExtractDataFile(string container, string dataFileName)
		{
			return ExtractDataFile(ReadContainer(container), dataFileName);
		}

		/// <summary>
		/// Extracts a data file from an ASiC-E container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="dataFileName">The name of the data file (as returned by the GetDataFileNames method).</param>
		/// <returns>The content of the data file.</returns>
		public byte[] ExtractDataFile(byte[] container, string dataFileName)
		{
			byte[] content = AsicContainer.Load(container).GetDataFile(dataFileName);
			if (content == null)
			{
				throw new FileNotFoundException("The container has no file named '" + dataFileName + "'.");
			}
			return content;
		}

		/// <summary>
		/// Adds an archive time-stamp to an XAdES-LTA signature of an ASiC-E container and saves the result to a file.
		/// </summary>
		/// <param name="inputContainer">The path of the input container.</param>
		/// <param name="outputContainer">The path of the output container.</param>
		public void AddArchiveTimestamp(string inputContainer, string outputContainer)
		{
			try
			{
				if (!File.Exists(inputContainer))
				{
					throw new FileNotFoundException("The container cannot be found.", inputContainer);
				}
				File.WriteAllBytes(outputContainer, AddArchiveTimestamp(File.ReadAllBytes(inputContainer)));
			}
			catch
			{
				XmlSignatureHelper.DeleteOutputAfterError(inputContainer, outputContainer);
				throw;
			}
		}

		/// <summary>
		/// Adds an archive time-stamp to an XAdES-LTA signature of an ASiC-E container.
		/// </summary>
		/// <param name="container">The input container.</param>
		/// <returns>The container with the added archive time-stamp.</returns>
		public byte[] AddArchiveTimestamp(byte[] container)
		{
			// Checked before loading, so a missing server fails before any container parsing.
			if (!HasTimestampServer)
			{
				throw new ArgumentException("TimeStamping.ServerUrl must be set to add an archive time-stamp.");
			}
			Licensing.ShowDemoMessage();
			AsicContainer asicContainer = AsicContainer.Load(container);
			DetachedContent content = asicContainer.ToDetachedContent();
			int updatedSignatureCount = 0;
			foreach (string signatureFileName in asicContainer.SignatureFileNames)
			{
				XmlDocument document = LoadXml(asicContainer.GetSignatureFile(signatureFileName));
				bool isUpdated = false;
				foreach (XmlElement signature in XmlSignatureHelper.GetSignatureElements(document))
				{
					// Only signatures that already have an archive time-stamp (XAdES-LTA) are
					// renewed; the others are left unchanged.
					if (!XadesLtvHelper.HasArchiveTimestamp(signature))
					{
						continue;
					}
					// A new time-stamp is added only over a signature that still verifies and
					// covers every data file, so invalid content is never re-stamped.
					if (!CoversAllDataFiles(asicContainer, signature) || (!XmlSignatureHelper.VerifySignature(document, signature, null, content)))
					{
						throw new CryptographicException("The signature in '" + signatureFileName + "' is not valid; the archive time-stamp cannot be added.");
					}
					// Validation data for earlier time-stamps is added first, so the new archive
					// time-stamp covers it.
					XadesLtvHelper.AddTimestampValidationData(signature, LtvLevel, MaxCrlSize);
					XadesLtvHelper.AddArchiveTimestamp(signature, TimeStamping, content);
					isUpdated = true;
					updatedSignatureCount++;
				}
				if (isUpdated)
				{
					// Only changed files are serialized again; untouched signature files keep
					// their original bytes.
					asicContainer.SetSignatureFile(signatureFileName, XmlSignatureHelper.SaveDocument(document));
				}
			}
			if (updatedSignatureCount == 0)
			{
				throw new CryptographicException("The container has no XAdES-LTA signature (xades141:ArchiveTimeStamp not found).");
			}
			return asicContainer.Save();
		}

		private static bool CoversAllDataFiles(AsicContainer container, XmlElement signature)
		{
			HashSet<string> referencedFiles = new HashSet<string>(StringComparer.Ordinal);
			foreach (XmlNode node in signature.GetElementsByTagName("Reference", "http://www.w3.org/2000/09/xmldsig#"))
			{
				XmlElement reference = (XmlElement)node;
				// Only references directly under SignedInfo count; references nested elsewhere,
				// such as inside manifests or time-stamps, are ignored.
				if ((reference.ParentNode == null) || (reference.ParentNode.LocalName != "SignedInfo"))
				{
					continue;
				}
				string uri = reference.GetAttribute("URI");
				// Same-document references such as "#SignedProperties" point to XML inside the
				// signature, not to container files.
				if (uri.StartsWith("#", StringComparison.Ordinal))
				{
					continue;
				}
				string fileName = container.FindDataFileByUri(uri);
				if (fileName == null)
				{
					// A reference to a file that is not in the container fails the check at once.
					return false;
				}
				referencedFiles.Add(fileName);
			}
			// Every data file must be referenced, so a file added to the container after signing
			// makes the signature fail.
			foreach (string dataFile in container.DataFileNames)
			{
				if (!referencedFiles.Contains(dataFile))
				{
					return false;
				}
			}
			return true;
		}

		private static List<XmlElement> GetSignatures(AsicContainer container)
		{
			List<XmlElement> signatures = new List<XmlElement>();
			foreach (string fileName in container.SignatureFileNames)
			{
				signatures.AddRange(XmlSignatureHelper.GetSignatureElements(LoadXml(container.GetSignatureFile(fileName))));
			}
			return signatures;
		}

		private static XmlDocument LoadXml(byte[] data)
		{
			XmlDocument document = new XmlDocument();
			// Whitespace is preserved because removing it would change the canonicalized bytes and
			// break digests.
			document.PreserveWhitespace = true;
			// A null resolver means no external DTDs or entities are fetched while parsing
			// signature files.
			document.XmlResolver = null;
			using (MemoryStream stream = new MemoryStream(data, false))
			{
				document.Load(stream);
			}
			return document;
		}

		private static byte[] ReadContainer(string container)
		{
			if (!File.Exists(container))
			{
				throw new FileNotFoundException("The container cannot be found.", container);
			}
			return File.ReadAllBytes(container);
		}

		private byte[] CreateContainer(IEnumerable<KeyValuePair<string, byte[]>> dataFiles)
		{
			try
			{
				CheckSigningSettings();
				AsicContainer container = AsicContainer.Create(dataFiles);
				container.SetSignatureFile(container.NextSignatureFileName(), CreateSignatureFile(container));
				return container.Save();
			}
			finally
			{
				DigitalCertificate.ReleaseExternalSignatureProvider();
			}
		}

		private void CheckSigningSettings()
		{
			if (DigitalSignatureCertificate == null)
			{
				// NullReferenceException is thrown here, not ArgumentException, when no
				// certificate is set.
				throw new NullReferenceException("Digital certificate is not set.");
			}
			if ((SignatureStandard != XadesSignatureStandard.XadesB) && !HasTimestampServer)
			{
				throw new ArgumentException("TimeStamping.ServerUrl must be set for XAdES-T, XAdES-LT and XAdES-LTA signatures.");
			}
			string digestUri;
			string signatureMethodUri;
			// Called only for its side effect: it fails for an unsupported HashAlgorithm before
			// any signing or token logon begins.
			XmlSignatureHelper.GetAlgorithmUris(HashAlgorithm, out digestUri, out signatureMethodUri);
		}

		// Creates a new XAdES signed XML file with a Reference element for every data file of the container.
		private byte[] CreateSignatureFile(AsicContainer container)
		{
			Licensing.ShowDemoMessage();
			DigitalCertificate.LogOnEToken(DigitalSignatureCertificate);
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
			doc.AppendChild(doc.CreateElement("asic", "XAdESSignatures", AsicContainer.AsicNamespaceUrl));
			DetachedContent content = container.ToDetachedContent();
			XadesSignedPropertiesOptions options = new XadesSignedPropertiesOptions
			{
				CommitmentType = CommitmentType,
				Policy = _signaturePolicy,
				ProductionPlace = SignatureProductionPlace
			};
			XmlElement signature = XadesSignedXml.Sign(DigitalSignatureCertificate, doc, content, HashAlgorithm, options);
			// A XAdES-B signature also gets a signature time-stamp when a server is configured.
			if ((SignatureStandard != XadesSignatureStandard.XadesB) || HasTimestampServer)
			{
				XadesLtvHelper.AddSignatureTimestamp(signature, TimeStamping);
			}
			if ((SignatureStandard == XadesSignatureStandard.XadesLT) || (SignatureStandard == XadesSignatureStandard.XadesLTA))
			{
				// LT and LTA embed revocation data after the signature time-stamp, and LTA then
				// adds the archive time-stamp over all of it; this order must stay.
				XadesLtvHelper.AddValidationData(signature, DigitalSignatureCertificate, LtvLevel, MaxCrlSize);
			}
			if (SignatureStandard == XadesSignatureStandard.XadesLTA)
			{
				XadesLtvHelper.AddArchiveTimestamp(signature, TimeStamping, content);
			}
			return XmlSignatureHelper.SaveDocument(doc);
		}

		private bool Verify(AsicContainer container, X509Certificate2 certificate)
		{
			// CAdES (.p7s) containers are refused, so they never report as valid with their
			// signatures ignored.
			if (container.HasUnsupportedSignatureFiles)
			{
				throw new NotSupportedException("The container has CAdES signatures (*.p7s); only XAdES signatures are supported.");
			}
			if (container.SignatureFileNames.Count == 0)
			{
				throw new CryptographicException("Verification failed: No digital signature was found in the document.");
			}
			DetachedContent content = container.ToDetachedContent();
			bool isValid = false;
			foreach (string signatureFileName in container.SignatureFileNames)
			{
				XmlDocument document;
				try
				{
					document = LoadXml(container.GetSignatureFile(signatureFileName));
				}
				catch (XmlException)
				{
					// A signature file that cannot be parsed as XML makes the result false instead
					// of throwing.
					return false; // invalid XML data in the signature file
				}
				List<XmlElement> signatures = XmlSignatureHelper.GetSignatureElements(document);
				if (signatures.Count == 0)
				{
					// A signature file with no Signature element also fails, even when a
					// certificate is given.
					return false;
				}
				foreach (XmlElement signature in signatures)
				{
					bool coversAllDataFiles = CoversAllDataFiles(container, signature);
					if (certificate == null)
					{
						// With no certificate, the first signature that is invalid or incomplete
						// ends the check with false.
						if (!coversAllDataFiles || (!XmlSignatureHelper.VerifySignature(document, signature, null, content)))
						{
							return false;
						}
					}
					else if (coversAllDataFiles && XmlSignatureHelper.VerifySignature(document, signature, certificate, content))
					{
						isValid = true;
					}
				}
			}
			return (certificate == null) ? true : isValid;
		}
	}
}
