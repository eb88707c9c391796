using System.Security.Cryptography;

namespace MiroDor.Certificates
{
    /// <summary>
    /// Signs with a private key held outside the process (a smart card or PKCS#11 token).
    /// </summary>
    public interface IExternalSignature
    {
        /// <summary>
        /// Hashes data with hashAlgorithm and returns the signature of that hash.
        /// </summary>
        byte[] ApplySignature(byte[] data, Oid hashAlgorithm);
    }
}
