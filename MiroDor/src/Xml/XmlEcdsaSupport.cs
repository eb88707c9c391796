using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

using MiroDor.Certificates;

namespace MiroDor.Xml
{
	/// <summary>
	/// ECDSA support for XML signatures.
	/// The signature methods are those defined for ECDSA in XML Digital Signatures (RFC 4051,
	/// http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha*); their signature descriptions are
	/// registered with CryptoConfig on first use.
	/// </summary>
	internal static class XmlEcdsaSupport
	{
		/// <summary>
		/// Signature method URIs for ECDSA with SHA-256, SHA-384 and SHA-512;
		/// IsEcdsaSignatureMethod and GetHashAlgorithm compare against exactly these strings.
		/// </summary>
		internal const string EcdsaSha256Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
		internal const string EcdsaSha384Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384";
		internal const string EcdsaSha512Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512";

		private static readonly object s_registrationLock = new object();
		/// <summary>
		/// Volatile so the unlocked first check in EnsureRegistered sees the flag only after all
		/// three registrations are done.
		/// </summary>
		private static volatile bool s_registered;

		internal static bool IsEcCertificate(X509Certificate2 certificate)
		{
			return certificate != null &&
				new Oid(certificate.GetKeyAlgorithm()).Value == EcdsaPrivateKey.EcPublicKeyOid;
		}

		internal static bool IsEcdsaSignatureMethod(string signatureMethod)
		{
			return signatureMethod == EcdsaSha256Url ||
				signatureMethod == EcdsaSha384Url ||
				signatureMethod == EcdsaSha512Url;
		}

		/// <summary>
		/// Any method other than the SHA-384 and SHA-512 URIs, including null or an RSA URI, maps
		/// to SHA-256.
		/// </summary>
		internal static HashAlgorithmName GetHashAlgorithm(string signatureMethod)
		{
			if (signatureMethod == EcdsaSha384Url) return HashAlgorithmName.SHA384;
			if (signatureMethod == EcdsaSha512Url) return HashAlgorithmName.SHA512;
			return HashAlgorithmName.SHA256;
		}

		/// <summary>
		/// Throws NotSupportedException when a non-EC certificate has no RSA private key; a null
		/// certificate is not EC and then fails on the RSA lookup.
		/// </summary>
		internal static AsymmetricAlgorithm GetSigningKey(X509Certificate2 certificate)
		{
			if (IsEcCertificate(certificate))
			{
				// Registration must happen before SignedXml resolves the ECDSA signature method,
				// otherwise the URI has no description.
				EnsureRegistered();
				return EcdsaPrivateKey.Get(certificate);
			}

			RSA key = certificate.GetRSAPrivateKey();
			if (key == null)
				throw new NotSupportedException(
					"XML signatures support only RSA and ECDSA certificates " +
					"(the private key of the certificate was not found or has another type).");
			return key;
		}

		/// <summary>
		/// Checks the signature; for ECDSA certificates, the signature descriptions are registered and the public key is used.
		/// </summary>
		internal static bool CheckSignature(SignedXml signedXml, X509Certificate2 certificate)
		{
			// Non-EC certificates go through SignedXml's certificate check with
			// verifySignatureOnly true, so the chain is not validated.
			if (!IsEcCertificate(certificate))
				return signedXml.CheckSignature(certificate, true);

			EnsureRegistered();
			// A certificate without a usable EC public key yields false instead of an exception.
			using (ECDsa publicKey = certificate.GetECDsaPublicKey())
				return publicKey != null && signedXml.CheckSignature(publicKey);
		}

		internal static void EnsureRegistered()
		{
			// Double-checked locking: the unlocked read avoids the lock after the first call, the
			// locked read stops two threads registering twice.
			if (s_registered) return;
			lock (s_registrationLock)
			{
				if (s_registered) return;
				Register(typeof(ECDsaSHA256SignatureDescription), EcdsaSha256Url);
				Register(typeof(ECDsaSHA384SignatureDescription), EcdsaSha384Url);
				Register(typeof(ECDsaSHA512SignatureDescription), EcdsaSha512Url);
				// Set last, so a registration that throws leaves the flag false and the next call
				// retries all three.
				s_registered = true;
			}
		}

		private static void Register(Type description, string url)
		{
			// CryptoConfig.AddAlgorithm also throws InvalidOperationException when the mapping is already
			// configured in machine.config (e.g. restricted profiles); then the configured mapping is used.
			if (CryptoConfig.CreateFromName(url) is SignatureDescription) return;
			CryptoConfig.AddAlgorithm(description, url);
		}

		/// <summary>
		/// ECDSA signature formatter for SignedXml: signs the digest with ECDsa.SignHash
		/// (raw P1363 format, as required by the XML signature).
		/// </summary>
		internal sealed class EcdsaSignatureFormatter : AsymmetricSignatureFormatter
		{
			private ECDsa _key;

			public override void SetKey(AsymmetricAlgorithm key)
			{
				_key = key as ECDsa;
				if (_key == null)
					throw new CryptographicException("An ECDSA key is required for the ECDSA XML signature method.");
			}

			public override void SetHashAlgorithm(string strName)
			{
				// The digest is already computed by SignedXml.
			}

			/// <summary>
			/// SignedXml passes the digest it computed itself, so the hash name given to
			/// SetHashAlgorithm is not needed here.
			/// </summary>
			public override byte[] CreateSignature(byte[] rgbHash)
			{
				return _key.SignHash(rgbHash);
			}
		}

		/// <summary>
		/// ECDSA signature deformatter for SignedXml: verifies the raw P1363 signature over the digest.
		/// </summary>
		internal sealed class EcdsaSignatureDeformatter : AsymmetricSignatureDeformatter
		{
			private ECDsa _key;

			public override void SetKey(AsymmetricAlgorithm key)
			{
				_key = key as ECDsa;
				if (_key == null)
					throw new CryptographicException("An ECDSA key is required for the ECDSA XML signature method.");
			}

			public override void SetHashAlgorithm(string strName)
			{
				// The digest is already computed by SignedXml.
			}

			/// <summary>
			/// The signature must be in the raw r||s form that SignHash produces; a DER-encoded
			/// value does not verify.
			/// </summary>
			public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
			{
				return _key.VerifyHash(rgbHash, rgbSignature);
			}
		}
	}
}
