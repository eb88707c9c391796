/*
 * Maps the library's HashAlgorithm enum to .NET hash objects, dotted OID strings and
 * HashAlgorithmName values, and maps an OID string back to a hash object. The three enum switches
 * each handle SHA1, SHA256, SHA384 and SHA512 and throw CryptographicException for any other
 * value, so they accept the same set. CreateInstanceFromOid also accepts the MD5 OID, which no
 * enum mapping produces. ComputeHash builds on CreateInstance for one-shot hashing.
 */
using CryptographicException = System.Security.Cryptography.CryptographicException;
using HashAlgorithmBase = System.Security.Cryptography.HashAlgorithm;
using HashAlgorithmName = System.Security.Cryptography.HashAlgorithmName;
using MD5HashAlgorithm = System.Security.Cryptography.MD5;
using SHA1HashAlgorithm = System.Security.Cryptography.SHA1;
using SHA256HashAlgorithm = System.Security.Cryptography.SHA256;
using SHA384HashAlgorithm = System.Security.Cryptography.SHA384;
using SHA512HashAlgorithm = System.Security.Cryptography.SHA512;

namespace MiroDor
{
   /// <summary>
   /// Provides extension methods that project the library hash algorithm
   /// enum onto the .NET hash algorithm factories.
   /// </summary>
   internal static class HashAlgorithmExtensions
   {
      /// <summary>
      /// Dotted OID strings that GetOid returns and CreateInstanceFromOid matches as switch cases,
      /// so changing one constant changes both directions together.
      /// </summary>
      internal const string Sha1Oid = "1.3.14.3.2.26";
      internal const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
      internal const string Sha384Oid = "2.16.840.1.101.3.4.2.2";
      internal const string Sha512Oid = "2.16.840.1.101.3.4.2.3";
      internal const string Md5Oid = "1.2.840.113549.2.5";

      /// <summary>
      /// Creates a new hash object on each call and disposes it before returning, so no hash state
      /// is shared between calls; an unsupported enum value throws from CreateInstance before the
      /// data is touched.
      /// </summary>
      internal static byte[] ComputeHash(this HashAlgorithm algorithm, byte[] data)
      {
         using (HashAlgorithmBase hash = algorithm.CreateInstance())
         {
            return hash.ComputeHash(data);
         }
      }

      /// <summary>
      /// The caller owns the returned object and must dispose it, as ComputeHash does.
      /// </summary>
      internal static HashAlgorithmBase CreateInstance(this HashAlgorithm algorithm)
      {
         switch (algorithm)
         {
            case HashAlgorithm.SHA1:
               return SHA1HashAlgorithm.Create();
            case HashAlgorithm.SHA256:
               return SHA256HashAlgorithm.Create();
            case HashAlgorithm.SHA384:
               return SHA384HashAlgorithm.Create();
            case HashAlgorithm.SHA512:
               return SHA512HashAlgorithm.Create();
            default:
               throw new CryptographicException(
                  "Unsupported hash algorithm: " + algorithm + ".");
         }
      }

      internal static string GetOid(this HashAlgorithm algorithm)
      {
         switch (algorithm)
         {
            case HashAlgorithm.SHA1:
               return Sha1Oid;
            case HashAlgorithm.SHA256:
               return Sha256Oid;
            case HashAlgorithm.SHA384:
               return Sha384Oid;
            case HashAlgorithm.SHA512:
               return Sha512Oid;
            default:
               throw new CryptographicException(
                  "Unsupported hash algorithm: " + algorithm + ".");
         }
      }

      internal static HashAlgorithmName GetHashAlgorithmName(this HashAlgorithm algorithm)
      {
         switch (algorithm)
         {
            case HashAlgorithm.SHA1:
               return HashAlgorithmName.SHA1;
            case HashAlgorithm.SHA256:
               return HashAlgorithmName.SHA256;
            case HashAlgorithm.SHA384:
               return HashAlgorithmName.SHA384;
            case HashAlgorithm.SHA512:
               return HashAlgorithmName.SHA512;
            default:
               throw new CryptographicException(
                  "Unsupported hash algorithm: " + algorithm + ".");
         }
      }

      /// <summary>
      /// Matching is an exact, case-sensitive comparison of the dotted string, so an OID with extra
      /// spaces or a different spelling reaches the default branch and throws; a null oid also
      /// reaches the default branch.
      /// </summary>
      internal static HashAlgorithmBase CreateInstanceFromOid(string oid)
      {
         switch (oid)
         {
            // MD5 can be created only here, by OID; none of the enum mappings above has an MD5
            // case.
            case Md5Oid:
               return MD5HashAlgorithm.Create();
            case Sha1Oid:
               return SHA1HashAlgorithm.Create();
            case Sha256Oid:
               return SHA256HashAlgorithm.Create();
            case Sha384Oid:
               return SHA384HashAlgorithm.Create();
            case Sha512Oid:
               return SHA512HashAlgorithm.Create();
            default:
               throw new CryptographicException(
                  "Unsupported hash algorithm: " + oid + ".");
         }
      }
   }
}
