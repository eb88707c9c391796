using System.Security.Cryptography.Xml;

namespace MiroDor
{
    /// <summary>
    /// Cannonicalization methods when signing a file
    /// </summary>
    public enum XmlSignatureType
    {
		/// <summary>
		/// Default canonicalization method
		/// </summary>
		Default = 0,

		/// <summary>
		/// XmlDsigC14NWithCommentsTransform canonicalization method
		/// </summary>
		DefaultWithComments = 1,

		/// <summary>
		/// XmlDsigExcC14NTransform canonicalization method
		/// </summary>
		Exclusive = 2,

		/// <summary>
		/// XmlDsigExcC14NWithCommentsTransform canonicalization method
		/// </summary>
		ExclusiveWithComments = 3
    }
}
