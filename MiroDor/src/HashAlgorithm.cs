namespace MiroDor
{
    /// <summary>
    /// Hash algorithms used to sign and time-stamp. The names are read back as OID friendly names
    /// (new Oid("SHA256")), so they must stay as they are.
    /// </summary>
    public enum HashAlgorithm
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
