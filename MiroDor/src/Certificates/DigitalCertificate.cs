using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509.Extension;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MiroDor.Certificates
{
    /// <summary>
    /// Result of a certificate verification.
    /// </summary>
    public enum CertificateStatus
    {
        CertificateIsValid,
        CertificateIsExpired,
        CertificateIsNotYetValid
    }

    /// <summary>
    /// What a certificate verification checks beside the validity dates.
    /// </summary>
    public enum VerificationType
    {
        /// <summary>
        /// The validity dates only.
        /// </summary>
        None
    }

    /// <summary>
    /// Settings and services for the signing certificate, shared by the whole process.
    /// </summary>
    public static class DigitalCertificate
    {
        /// <summary>
        /// PIN given to the smart card key before signing; null or empty gives none.
        /// </summary>
        public static string SmartCardPin { get; set; }

        /// <summary>
        /// When set, CAdES signatures are made through this provider instead of the certificate's
        /// private key.
        /// </summary>
        public static IExternalSignature UseExternalSignatureProvider { get; set; }

        /// <summary>
        /// Time-out of the HTTP requests (OCSP, CRL, time-stamp), in milliseconds.
        /// </summary>
        public static int Timeout { get; set; } = 30000;

        /// <summary>
        /// Gives SmartCardPin to the private key of the certificate, when a PIN is set.
        /// </summary>
        public static void LogOnEToken(X509Certificate2 certificate)
        {
            SmartCardPinExtensions.SetPinForPrivateKey(certificate, SmartCardPin);
        }

        /// <summary>
        /// Asks the OCSP responder named in the certificate's Authority Information Access about
        /// the certificate. Returns the encoded BasicOCSPResponse, or null when the certificate
        /// names no responder or the responder does not answer successfully.
        /// </summary>
        public static byte[] GetOCSPResponse(BcX509Certificate certificate, BcX509Certificate issuer)
        {
            string url = null;
            Org.BouncyCastle.Asn1.Asn1OctetString extension = certificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (extension == null)
                return null;
            foreach (AccessDescription description in AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(extension)).GetAccessDescriptions())
            {
                if (description.AccessMethod.Equals(AccessDescription.IdADOcsp) && description.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                    url = description.AccessLocation.Name.ToString();
            }
            if (url == null)
                return null;

            OcspReqGenerator requestGenerator = new OcspReqGenerator();
            requestGenerator.AddRequest(new CertificateID(CertificateID.HashSha1, issuer, certificate.SerialNumber));
            OcspResp response = new OcspResp(HttpTransport.Post(new Uri(url), requestGenerator.Generate().GetEncoded(), "application/ocsp-request", HttpTransport.DefaultDownloadTimeout, "application/ocsp-response"));
            if (response.Status != OcspRespStatus.Successful)
                return null;
            return ((BasicOcspResp)response.GetResponseObject()).GetEncoded();
        }

        /// <summary>
        /// Checks the certificate's validity dates against the current time.
        /// </summary>
        public static CertificateStatus VerifyDigitalCertificate(X509Certificate2 certificate, VerificationType verificationType)
        {
            if (DateTime.Now < certificate.NotBefore)
                return CertificateStatus.CertificateIsNotYetValid;
            if (DateTime.Now > certificate.NotAfter)
                return CertificateStatus.CertificateIsExpired;
            return CertificateStatus.CertificateIsValid;
        }
    }
}
