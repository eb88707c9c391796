/*
 * Describes RSA PKCS#1 v1.5 signatures over SHA-512 hashes: the constructor records the type names
 * of the key, digest, formatter and deformatter, and the two factory methods build a signer or
 * verifier for a given key, each set to SHA-512.
 */
using MiroDor;
using System;
using System.Security.Cryptography;

namespace MiroDor
{
    public sealed class RSAPKCS1SHA512SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA512SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            // SignatureDescription.CreateDigest builds the hash object from this name.
            DigestAlgorithm = typeof(SHA512Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }


        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(key);
            // Must name the same hash as DigestAlgorithm, or signatures from CreateFormatter will
            // not verify here.
            deformatter.SetHashAlgorithm("SHA512");
            return deformatter;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(key);
            formatter.SetHashAlgorithm("SHA512");
            return formatter;
        }
    }
}
