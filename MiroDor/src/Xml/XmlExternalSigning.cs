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
	/// Support for external signature providers (e.g. a remote cryptographic server) for XML signatures:
	/// the canonicalized SignedInfo is passed to the provider, which returns the signature.
	/// </summary>
	internal static class XmlExternalSigning
	{
		/// <summary>
		/// Creates a public-key-only placeholder of the same type as for a real signature:
		/// the SigningKey must be set (to compute the digest and the signature), although
		/// the signature value is then replaced with the external provider's one.
		/// </summary>
		internal static AsymmetricAlgorithm CreatePlaceholderKey(X509Certificate2 certificate)
		{
			if (XmlEcdsaSupport.IsEcCertificate(certificate))
			{
				XmlEcdsaSupport.EnsureRegistered();
				// EnsureRegistered runs first because ComputeSignature on this placeholder key
				// resolves the ECDSA signature method URI.
				return new ExternalEcdsaKey(certificate.GetECDsaPublicKey());
			}

			RSA publicKey = certificate.GetRSAPublicKey();
			if (publicKey == null)
				throw new NotSupportedException("XML signatures support only RSA and ECDSA certificates.");
			return new ExternalRsaKey(publicKey);
		}

		internal static void ApplyExternalSignature(
			SignedXml signedXml, X509Certificate2 certificate, IExternalSignature provider,
			string signatureMethod, XmlElement scope)
		{
			// Chosen from the URI suffix, so RSA and ECDSA methods of the same strength map to the
			// same hash.
			HashAlgorithm hashAlgorithm = GetHashAlgorithm(signatureMethod);
			// The bytes sent to the provider must match what a verifier canonicalizes; a different
			// context or method would break every signature.
			byte[] signedInfo = CanonicalizeSignedInfo(signedXml, scope);

			byte[] signature;
			try
			{
				signature = provider.ApplySignature(
					signedInfo, new Oid(hashAlgorithm.GetOid()));
			}
			catch (Exception ex)
			{
				// Any provider failure is rethrown as CryptographicException with the original
				// kept as the inner exception.
				throw new CryptographicException("Error on creating digital signature: " + ex.Message, ex);
			}

			if (signature == null || signature.Length == 0)
				throw new CryptographicException("The external signature provider returned an empty signature.");

			bool isEcCertificate = XmlEcdsaSupport.IsEcCertificate(certificate);
			// Provider output is converted to the XML signature value form for the certificate's
			// key before it is verified.
			if (isEcCertificate)
				signature = EcdsaSignatureEncoding.ToXmlSignatureValue(signature, certificate);

			// Verify the signature before embedding it: a wrong signature format or key
			// would otherwise produce a document that fails verification at the verifier side.
			if (!Verify(certificate, isEcCertificate, signedInfo, signature, hashAlgorithm.GetHashAlgorithmName()))
				throw new CryptographicException(
					"The signature returned by the external signature provider is not valid for the signing certificate " +
					"(wrong key, hash algorithm or signature format).");

			// Replaces the placeholder value written by ComputeSignature; the SignedInfo and
			// digests stay as computed.
			signedXml.Signature.SignatureValue = signature;
		}

		private static HashAlgorithm GetHashAlgorithm(string signatureMethod)
		{
			// Ordinal suffix match; any URI ending otherwise, including an unknown one, falls back
			// to SHA-256.
			if (signatureMethod.EndsWith("sha512", StringComparison.Ordinal)) return HashAlgorithm.SHA512;
			if (signatureMethod.EndsWith("sha384", StringComparison.Ordinal)) return HashAlgorithm.SHA384;
			if (signatureMethod.EndsWith("sha1", StringComparison.Ordinal)) return HashAlgorithm.SHA1;
			return HashAlgorithm.SHA256;
		}

		/// <summary>
		/// Canonicalizes SignedInfo exactly as SignedXml.ComputeSignature does
		/// (inclusive canonicalization using the root-element context, or the exclusive method with an own context).
		/// </summary>
		private static byte[] CanonicalizeSignedInfo(SignedXml signedXml, XmlElement scope)
		{
			XmlDocument document = new XmlDocument { PreserveWhitespace = true };
			// Reloaded with PreserveWhitespace so whitespace in the SignedInfo copy is not altered
			// before canonicalization.
			document.LoadXml(signedXml.SignedInfo.GetXml().OuterXml);

			bool inclusive = !XmlSignatureHelper.IsExclusiveCanonicalization(signedXml.SignedInfo.CanonicalizationMethod);
			// Inclusive canonicalization also takes namespaces in scope at the signed element, so
			// they are added to the copy; the exclusive form does not need them.
			XmlSignatureHelper.AddInScopeContext(scope, document.DocumentElement, inclusive);

			Transform transform = signedXml.SignedInfo.CanonicalizationMethodObject;
			transform.LoadInput(document);
			using (Stream output = (Stream)transform.GetOutput(typeof(Stream)))
			using (MemoryStream memory = new MemoryStream())
			{
				output.CopyTo(memory);
				return memory.ToArray();
			}
		}

		/// <summary>
		/// Any CryptographicException, such as a malformed signature, counts as not valid rather
		/// than propagating.
		/// </summary>
		private static bool Verify(X509Certificate2 certificate, bool isEcCertificate, byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
		{
			try
			{
				if (isEcCertificate)
				{
					using (ECDsa ecdsa = certificate.GetECDsaPublicKey())
						return ecdsa.VerifyData(data, signature, hashAlgorithm);
				}

				using (RSA rsa = certificate.GetRSAPublicKey())
					return rsa.VerifyData(data, signature, hashAlgorithm, RSASignaturePadding.Pkcs1);
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		/// <summary>
		/// RSA public-key wrapper for signing, where the private key is held by the external provider.
		/// The signature is the external provider's one; only the key size is needed for the placeholder signature value.
		/// </summary>
		private sealed class ExternalRsaKey : RSA
		{
			private readonly RSA _publicKey;

			internal ExternalRsaKey(RSA publicKey)
			{
				_publicKey = publicKey;
				// The key size must match the certificate so the placeholder SignatureValue has
				// the real length.
				base.KeySizeValue = publicKey.KeySize;
				base.LegalKeySizesValue = new[] { new KeySizes(publicKey.KeySize, publicKey.KeySize, 0) };
			}

			public override string KeyExchangeAlgorithm => "RSA";

			public override string SignatureAlgorithm => "RSA";

			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				if (includePrivateParameters)
					throw new CryptographicException("The private key is held by the external signature provider.");
				return _publicKey.ExportParameters(false);
			}

			public override void ImportParameters(RSAParameters parameters)
			{
				throw new NotSupportedException();
			}

			public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
			{
				// Zero-filled placeholder of the modulus length, e.g. 2048 bits gives (2048+7)/8 =
				// 256 bytes; ApplyExternalSignature overwrites it.
				return new byte[(KeySizeValue + 7) / 8];
			}

			public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
			{
				return _publicKey.VerifyHash(hash, signature, hashAlgorithm, padding);
			}

			public override byte[] DecryptValue(byte[] rgb)
			{
				return new byte[(KeySizeValue + 7) / 8];
			}

			public override byte[] EncryptValue(byte[] rgb)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// ECDSA public-key wrapper for signing, where the private key is held by the external provider.
		/// </summary>
		private sealed class ExternalEcdsaKey : ECDsa
		{
			private readonly ECDsa _publicKey;

			internal ExternalEcdsaKey(ECDsa publicKey)
			{
				_publicKey = publicKey;
				base.KeySizeValue = publicKey.KeySize;
				base.LegalKeySizesValue = new[] { new KeySizes(publicKey.KeySize, publicKey.KeySize, 0) };
			}

			public override string KeyExchangeAlgorithm => null;

			public override string SignatureAlgorithm => "ECDsa";

			public override byte[] SignHash(byte[] hash)
			{
				// Raw r||s length is twice the field size, e.g. P-256: 2 * ((256+7)/8) = 64 bytes,
				// all zero until replaced.
				return new byte[2 * ((KeySizeValue + 7) / 8)];
			}

			public override bool VerifyHash(byte[] hash, byte[] signature)
			{
				return _publicKey.VerifyHash(hash, signature);
			}
		}
	}
}
