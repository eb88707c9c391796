using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using CertificateList = Org.BouncyCastle.Asn1.X509.CertificateList;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509.Store;
using MiroDor.Timestamping;

namespace MiroDor.Cades
{
	/// <summary>
	/// Verifies detached and embedded signatures that are in CMS/PKCS#7/CAdES format
	/// </summary>
	public class CadesVerify
	{
		/// <summary>
		/// PKCS#9 ASN.1 object identifier of a timestamp token
		/// </summary>
		private const string _ID_TIME_STAMP_TOKEN_ = "1.2.840.113549.1.9.16.2.14";

		/// <summary>
		/// Bouncy castle object that stores all signature and signing info
		/// </summary>
		private CmsSignedData cmsSignedData;

		/// <summary>
		/// Name of the signed document
		/// </summary>
		public string DocumentName { get; private set; }

		/// <summary>
		/// Unsigned version of signed file
		/// </summary>
		public byte[] UnsignedDocument { get; private set; }

		private List<CadesSignatureInfo> signatureInfos;

		/// <summary>
		/// Computed signature form
		/// </summary>
		public CadesSignatureStandard SignatureStandard { get; internal set; }

		/// <summary>
		/// Signatures in this document
		/// </summary>
		public List<CadesSignatureInfo> Signatures
		{
			get { return this.signatureInfos; }
		}

		/// <summary>
		/// Constructor for opening a signed file (may contain additional extension in its name, such as .p7m)
		/// </summary>
		/// <param name="signedFile">File path for the signed file</param>
		/// <param name="librarySerialNumberLicense">Library license key</param>
		public CadesVerify(string signedFile, string librarySerialNumberLicense)
		{
			try
			{
				//Check license
				Licensing.CheckLicense(librarySerialNumberLicense);
				Licensing.ShowDemoMessage();
				this.SignatureStandard = CadesSignatureStandard.Cms;
			}
			catch (Exception ex)
			{
				throw new ArgumentException("Licensing error: " + ex.Message);
			}

			if (!File.Exists(signedFile))
				throw new FileNotFoundException();

			//Get signed document name
			if (Path.GetFileNameWithoutExtension(signedFile).Contains("."))
			{
				this.DocumentName = Path.GetFileNameWithoutExtension(signedFile);
			}

			//Check if this is a Base64 encoded file or binary
			try
			{
				string signedFileString = File.ReadAllText(signedFile).Replace("-----BEGIN PKCS7-----", "").Replace("-----END PKCS7-----", "");
				byte[] signedBytes = Convert.FromBase64String(signedFileString);
				this.processSignedFile(signedBytes, null);
			}
			catch
			{
				byte[] signedBytes = File.ReadAllBytes(signedFile);
				this.processSignedFile(signedBytes, null);
			}
		}

		/// <summary>
		/// Constructor for opening a signed file (may contain additional extension in its name, such as .p7m)
		/// </summary>
		/// <param name="signedArray">Byte array of a signed file (either PKCS#7 or PEM formats)</param>
		/// <param name="librarySerialNumberLicense">Library license key</param>
		public CadesVerify(byte[] signedArray, string librarySerialNumberLicense)
		{
			try
			{
				//Check license
				Licensing.CheckLicense(librarySerialNumberLicense);
				Licensing.ShowDemoMessage();
				this.SignatureStandard = CadesSignatureStandard.Cms;
			}
			catch (Exception ex)
			{
				throw new ArgumentException("Licensing error: " + ex.Message);
			}

			//Check if this is a Base64 encoded file or binary
			try
			{
				string signedFile = System.Text.Encoding.Default.GetString(signedArray).Replace("-----BEGIN PKCS7-----", "").Replace("-----END PKCS7-----", "");
				byte[] signedBytes = Convert.FromBase64String(signedFile);
				this.processSignedFile(signedBytes, null);
			}
			catch
			{
				this.processSignedFile(signedArray, null);
			}
		}

		/// <summary>
		/// Constructor for opening a detached file (may contain additional extension in its name, such as .p7m)
		/// </summary>
		/// <param name="detachedSignedArray">Byte array of a signed file (either PKCS#7 or PEM formats)</param>
		/// <param name="originalUnsignedFile">Byte array of the unsigned version of the given signed detached file</param>
		/// <param name="librarySerialNumberLicense">Library license key</param>
		public CadesVerify(byte[] detachedSignedArray, byte[] originalUnsignedFile, string librarySerialNumberLicense)
		{
			try
			{
				//Check license
				Licensing.CheckLicense(librarySerialNumberLicense);
				Licensing.ShowDemoMessage();
				this.SignatureStandard = CadesSignatureStandard.Cms;
			}
			catch (Exception ex)
			{
				throw new ArgumentException("Licensing error: " + ex.Message);
			}

			//Check if this is a Base64 encoded file or binary
			try
			{
				string signedFile = System.Text.Encoding.Default.GetString(detachedSignedArray).Replace("-----BEGIN PKCS7-----", "").Replace("-----END PKCS7-----", "");
				byte[] signedBytes = Convert.FromBase64String(signedFile);
				this.processSignedFile(signedBytes, originalUnsignedFile);
			}
			catch
			{
				this.processSignedFile(detachedSignedArray, originalUnsignedFile);
			}

		}

		/// <summary>
		/// Opens a signed file (embedded signature or detached) from a signed byte array
		/// </summary>
		/// <param name="signedArray"></param>
		/// <param name="originalFile"></param>
		private void processSignedFile(byte[] signedArray, byte[] originalFile)
		{
			try
			{
				if (originalFile == null)
				{
					this.cmsSignedData = new CmsSignedData(signedArray);
				}
				else
				{
					this.cmsSignedData = new CmsSignedData(new CmsProcessableByteArray(originalFile), signedArray);
				}
			}
			catch
			{
				//Maybe its not a detached PKCS#7, or a very simple signature. Some wrongly implement this.
				// Nothing was read: the parse error is the cause to report.
				throw;
			}

			try
			{
				this.UnsignedDocument = (byte[])this.cmsSignedData.SignedContent.GetContent();
			}
			catch
			{
				//Throws if detached signature. Unsigned file will not be saved, it must exist as is.
			}

			//Initialize signature info's
			this.signatureInfos = new List<CadesSignatureInfo>();
			CadesSignatureInfo signatureInfo;

			foreach (SignerInformation signer in this.cmsSignedData.GetSignerInfos().GetSigners())
			{
				signatureInfo = new CadesSignatureInfo();
				signatureInfo.SignatureHash = signer.GetSignature();

				//Check if signature is in CAdES-BES format. This only occurs if the "Signing Certificate" or "Signing Certificate V2" attribute exists.
				try
				{
					if (signer.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificate] != null)
					{
						this.SignatureStandard = CadesSignatureStandard.CadesBes; //If possible CadesC level, then ok, we will override it later
					}
				}
				catch
				{
				}

				try
				{
					if (signer.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificateV2] != null)
					{
						this.SignatureStandard = CadesSignatureStandard.CadesBes; //If possible CadesC level, then ok, we will override it later
					}
				}
				catch
				{
				}

				//Now check if signature is in CAdES-C form, by checking if the CAdES-C attributes exists (standard mandates only 1 per signer will appear)
				try
				{
					var completeCertificateRefs = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAAEtsCertificateRefs];
					var completeRevocationRefs = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAAEtsRevocationRefs];
					if (completeCertificateRefs != null && completeRevocationRefs != null)
					{
						this.SignatureStandard = CadesSignatureStandard.CadesC;
					}
				}
				catch
				{ }

				//Now check if signature is in CAdES-X 1 long form, by checking if the CAdES-X 1 long attribute exists (standard mandates only 1 per signer will appear)
				try
				{
					var certificateValues = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAAEtsCertValues]; //Is necessary if the certificate chain is not comprised in the SignedData
					var revocationValues = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAAEtsRevocationValues]; //Is necessary if CRL and OCSP Response are not comprised in the SignedData (as our case)
					if (certificateValues != null && revocationValues != null)
					{
						this.SignatureStandard = CadesSignatureStandard.CadesXL;
					}
				}
				catch
				{ }

				//Get name of signed document from signature (if exists). Only in .NET Core 3.0 and above.
				try
				{
					Pkcs9DocumentName pkcs9DocName = new Pkcs9DocumentName(signer.SignedAttributes[new DerObjectIdentifier("1.3.6.1.4.1.311.88.2.1")].AttrValues[0].GetEncoded());
					if (!string.IsNullOrEmpty(pkcs9DocName.DocumentName))
					{
						this.DocumentName = pkcs9DocName.DocumentName;
					}
				}
				catch
				{
				}

				//Get signature description (reason) from signature (if exists). Only in .NET Core 3.0 and above.
				try
				{
					Pkcs9DocumentDescription pkcs9SigReason = new Pkcs9DocumentDescription(signer.SignedAttributes[new DerObjectIdentifier("1.3.6.1.4.1.311.88.2.2")].AttrValues[0].GetEncoded());
					if (!string.IsNullOrEmpty(pkcs9SigReason.DocumentDescription))
					{
						signatureInfo.SignatureReason = pkcs9SigReason.DocumentDescription;
					}
				}
				catch
				{
				}

				//Get signature time from signature (if exists). Only in .NET Core 3.0 and above.
				try
				{
					Pkcs9SigningTime pkcs9SigningTime = new Pkcs9SigningTime(signer.SignedAttributes[CmsAttributes.SigningTime].AttrValues[0].GetEncoded());
					signatureInfo.SignatureTime = pkcs9SigningTime.SigningTime;
				}
				catch
				{
					signatureInfo.SignatureTime = DateTime.MinValue;
				}

				//Get timestamp and timestamp information from signature file (if exists)
				try
				{
					MiroDor.Timestamping.TimestampInfo timestampInfo = new TimestampInfo(signer.UnsignedAttributes[new DerObjectIdentifier(_ID_TIME_STAMP_TOKEN_)].AttrValues[0].GetEncoded());

					signatureInfo.TimestampInfo = timestampInfo;
					signatureInfo.SignatureIsTimestamped = true;
				}
				catch
				{
					signatureInfo.SignatureIsTimestamped = false;
				}

				//Try to fetch signer's public key
				try
				{
					System.Collections.IEnumerator enumerator = cmsSignedData.GetCertificates("Collection").GetMatches(signer.SignerID).GetEnumerator();

					enumerator.MoveNext();
					Org.BouncyCastle.X509.X509Certificate x509cert = (Org.BouncyCastle.X509.X509Certificate)enumerator.Current;
					signatureInfo.SignatureCertificate = new X509Certificate2(x509cert.GetEncoded());

					try
					{
						signatureInfo.SignatureIsValid = signer.Verify(x509cert.GetPublicKey());
					}
					catch
					{
						signatureInfo.SignatureIsValid = false;
					}
				}
				catch (Exception ex)
				{
					throw new Exception("Signature certificate verification cannot be done: " + ex.Message);
				}

				//Get hash algorithm
				try
				{
					signatureInfo.HashAlgorithm = new Oid(signer.DigestAlgOid);
				}
				catch
				{
				}

				this.signatureInfos.Add(signatureInfo);
			}
		}

	}
}
