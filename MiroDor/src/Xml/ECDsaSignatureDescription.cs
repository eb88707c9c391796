/*
 * Describes how XML signatures use ECDSA with SHA-256, SHA-384 or SHA-512. Each sealed subclass
 * passes its hash name to the abstract base and records the matching digest type name. The base
 * records the ECDsa key type and the XmlEcdsaSupport formatter and deformatter types, and
 * overrides the factory methods so signing and verification receive those objects directly instead
 * of having them created from the type-name strings.
 */
using System.Security.Cryptography;

namespace MiroDor.Xml
{
   /// <summary>
   /// XML signature description for ECDSA with SHA-256.
   /// </summary>
   public sealed class ECDsaSHA256SignatureDescription : ECDsaSignatureDescription
   {
      public ECDsaSHA256SignatureDescription()
         : base(HashAlgorithmName.SHA256)
      {
         // CreateDigest is overridden in the base and does not read this property; the digest
         // actually used follows the hash name passed to the base.
         DigestAlgorithm = typeof(SHA256).AssemblyQualifiedName;
      }
   }

   /// <summary>
   /// XML signature description for ECDSA with SHA-384.
   /// </summary>
   public sealed class ECDsaSHA384SignatureDescription : ECDsaSignatureDescription
   {
      public ECDsaSHA384SignatureDescription()
         : base(HashAlgorithmName.SHA384)
      {
         DigestAlgorithm = typeof(SHA384).AssemblyQualifiedName;
      }
   }

   /// <summary>
   /// XML signature description for ECDSA with SHA-512.
   /// </summary>
   public sealed class ECDsaSHA512SignatureDescription : ECDsaSignatureDescription
   {
      public ECDsaSHA512SignatureDescription()
         : base(HashAlgorithmName.SHA512)
      {
         DigestAlgorithm = typeof(SHA512).AssemblyQualifiedName;
      }
   }

   /// <summary>
   /// Base signature description for XML ECDSA signatures.
   /// </summary>
   public abstract class ECDsaSignatureDescription : SignatureDescription
   {
      /// <summary>
      /// Set once by the subclass constructor; CreateDigest is the only reader.
      /// </summary>
      private readonly HashAlgorithmName _hashAlgorithm;

      protected ECDsaSignatureDescription(HashAlgorithmName hashAlgorithm)
      {
         _hashAlgorithm = hashAlgorithm;
         KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
         FormatterAlgorithm = typeof(XmlEcdsaSupport.EcdsaSignatureFormatter).AssemblyQualifiedName;
         DeformatterAlgorithm = typeof(XmlEcdsaSupport.EcdsaSignatureDeformatter).AssemblyQualifiedName;
      }

      public override System.Security.Cryptography.HashAlgorithm CreateDigest()
      {
         // Any hash name other than SHA-384 or SHA-512 falls through to SHA-256. Each call returns
         // a new object that the caller owns.
         if (_hashAlgorithm == HashAlgorithmName.SHA384)
            return SHA384.Create();
         if (_hashAlgorithm == HashAlgorithmName.SHA512)
            return SHA512.Create();

         return SHA256.Create();
      }

      public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
      {
         // A new formatter on each call, bound to the given key, so no key state carries over
         // between signatures.
         XmlEcdsaSupport.EcdsaSignatureFormatter formatter = new XmlEcdsaSupport.EcdsaSignatureFormatter();
         formatter.SetKey(key);
         return formatter;
      }

      public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
      {
         // Same pattern as CreateFormatter: a new deformatter per call, bound to the key that
         // verifies the signature.
         XmlEcdsaSupport.EcdsaSignatureDeformatter deformatter = new XmlEcdsaSupport.EcdsaSignatureDeformatter();
         deformatter.SetKey(key);
         return deformatter;
      }
   }
}
