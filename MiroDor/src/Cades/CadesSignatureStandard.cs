namespace MiroDor.Cades
{
    /// <summary>
    /// Digital signature format to verify / signature types
    /// </summary>
    public enum CadesSignatureStandard
    {
		/// <summary>
		/// Signature in CMS/PKCS#7 standard (does not comply with CAdES-BES defined on ETSI TS 103 173 which defines PAdES-BES as having mandatory ESSCertID attribute, but is from the same family of specifications)
		/// </summary>
		Cms = 0,

		/// <summary>
		/// Standard CAdES-BES signature (CAdES-BES complies with PAdES-BES defined in ETSI TS 103 173)
		/// </summary>
		CadesBes = 1,

		/// <summary>
		/// Standard CAdES-C signature
		/// </summary>
		CadesC = 2,

		/// <summary>
		/// Standard CAdES-XL signature
		/// </summary>
		CadesXL = 3,

		/// <summary>
		/// Standard CAdES-A signature (NOT IMPLEMENTED YET)
		/// </summary>
		CadesA = 4,

		/// <summary>
		/// Standard CAdES-LT signature (NOT IMPLEMENTED YET) - Follows same standard as CAdES-LTA, except document timestamp
		/// </summary>
		CadesLT = 5
	}
}
