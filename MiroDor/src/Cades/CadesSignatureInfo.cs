using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MiroDor.Timestamping;

namespace MiroDor.Cades
{
	/// <summary>
	/// Result of reading one CAdES/CMS signature. Every setter is internal, so only this assembly
	/// fills it in and callers can only read it.
	/// </summary>
	public class CadesSignatureInfo
	{
		#region Constructor
		/// <summary>
		/// Sets nothing, so every property starts at its default until filled in: both flags false,
		/// SignatureTime at DateTime.MinValue, and all reference properties null.
		/// </summary>
		public CadesSignatureInfo()
		{
		}
		#endregion

		#region Internal Properties

		#region SignatureIsValid
		/// <summary>
		/// True if signature hash matches, false otherwise
		/// </summary>
		public bool SignatureIsValid { get; internal set; }
		#endregion

		#region SignatureCertificate
		/// <summary>
		/// The certificate which has created the signature
		/// </summary>
		public X509Certificate2 SignatureCertificate { get; internal set; }
		#endregion

		#region SignatureTime
		/// <summary>
		/// The date and time contained inside the file when it was signed. This datetime is on the signer machine's datetime, and its unreliable, however it may be useful to detect if the signing took part on different timezones
		/// </summary>
		public DateTime SignatureTime { get; internal set; }
		#endregion

		#region SignatureReason
		/// <summary>
		/// Reason for the signature (not related with Timestamping). This option may not be available if you're using .NET Framework 4.x and its internal libraries
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string SignatureReason { get; internal set; }
		#endregion

		#region SignatureIsTimestamped
		/// <summary>
		/// if true then contains timestamp inside, and that there is a TimestampInfo instance that will be parsed, if false no timestamping has taken place, and the TimestamInfo object will be empty
		/// </summary>
		public bool SignatureIsTimestamped { get; internal set; }
		#endregion

		#region HashAlgorithm
		/// <summary>
		/// Signing algorithm used in this signature (does not detect for key size 1024, 2048, 4096, or greater, it only detects the algorithm used, such as RSA, SHA-256, etc.)
		/// </summary>
		public Oid HashAlgorithm { get; internal set; }
		#endregion

		#region TimestampInfo
		/// <summary>
		/// Nothing here creates an instance, so this stays null until the assembly assigns one.
		/// Check SignatureIsTimestamped before relying on it.
		/// </summary>
		public TimestampInfo TimestampInfo { get; internal set; }
		#endregion

		#region SignatureHash
		/// <summary>
		/// The getter hands out the stored array itself, not a copy, so a caller that writes into
		/// it changes the value this object holds.
		/// </summary>
		public byte[] SignatureHash { get; internal set; }
		#endregion

		#endregion

	}
}
