/*
 * Gathers revocation evidence for a signing certificate's chain by downloading CRLs and requesting
 * OCSP responses, and keeps the DER bytes plus a size estimate so callers can embed them. Collect
 * is the entry point. It discards cached lists when the certificate thumbprint changes and returns
 * early once a run for the same certificate has finished. Otherwise it fills OcspResponses through
 * AddOcspResponse and Crls through AddCrl. Failures in any step are absorbed, so callers read
 * whatever lists and EncodedSize were reached.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace MiroDor.Certificates
{
    // Collects CRLs and OCSP responses for a certificate chain. Caches results so
    // the same bytes can be reused across multiple signing operations.
    internal sealed class RevocationData
    {
        /// <summary>
        /// Fixed allowance added to each CRL or OCSP response's own length when EncodedSize is
        /// estimated.
        /// </summary>
        private const int EncodingOverhead = 20;
        /// <summary>
        /// Thumbprint of the certificate the cached lists belong to; it is null until the first
        /// Collect.
        /// </summary>
        private string _certificateThumbprint;
        /// <summary>
        /// Set only when a Collect run reaches its end, so a run cut short by an exception leaves
        /// it false and the next call for the same certificate tries again.
        /// </summary>
        private bool _collected = false;

        internal RevocationData()
        {
            Crls = new List<byte[]>();
            OcspResponses = new List<byte[]>();
        }

        internal List<byte[]> Crls { get; private set; }

        internal List<byte[]> OcspResponses { get; private set; }

        /// <summary>Estimated DER bytes needed to embed all collected revocation data.</summary>
        internal int EncodedSize { get; private set; }

        /// <summary>
        /// Populates Crls and OcspResponses for the chain of the signing certificate.
        /// CRLs larger than maxCrlSize bytes are skipped.
        /// </summary>
        internal void Collect(
            X509Certificate2 signingCertificate,
            bool includeOcsp,
            bool ocspReplacesSigningCertificateCrl,
            int maxCrlSize)
        {
            try
            {
                // A different certificate, or the first call where the stored thumbprint is null,
                // clears earlier results before anything else runs.
                if (_certificateThumbprint != signingCertificate.Thumbprint)
                {
                    Crls = new List<byte[]>();
                    OcspResponses = new List<byte[]>();
                    EncodedSize = 0;
                    _collected = false;
                    _certificateThumbprint = signingCertificate.Thumbprint;
                }

                if (_collected)
                    return;

                X509Chain chain = DigitalCertificate.BuildChain(signingCertificate);

                bool leafOcspCollected = false;
                if (includeOcsp)
                {
                    // The OCSP list starts empty on every run that gets this far.
                    OcspResponses = new List<byte[]>();
                    // Position 0 checks the signing certificate against its issuer at 1, and
                    // position 1 checks the issuer against the next certificate up. Only the
                    // leaf's outcome is kept, because it decides whether the leaf CRL may be
                    // skipped.
                    leafOcspCollected = AddOcspResponse(chain, 0);
                    AddOcspResponse(chain, 1);
                }

                if (chain != null)
                {
                    foreach (X509ChainElement chainElement in chain.ChainElements)
                    {
                        bool isSigningCertificate =
                            chainElement.Certificate.Thumbprint == signingCertificate.Thumbprint;

                        // With ocspReplacesSigningCertificateCrl set, a successful leaf OCSP
                        // response stands in for the signing certificate's CRL, while every other
                        // chain element still gets its CRL.
                        if (ocspReplacesSigningCertificateCrl && leafOcspCollected && isSigningCertificate)
                            continue;

                        AddCrl(chainElement.Certificate, maxCrlSize);
                    }
                }
                else
                {
                    // When no chain is returned, only the signing certificate's own CRL is tried.
                    AddCrl(signingCertificate, maxCrlSize);
                }

                // Example: CRLs of 1000 and 500 bytes plus one 300-byte OCSP response give 1020 +
                // 520 + 320 = 1860.
                int encodedSize = 0;
                foreach (byte[] crl in Crls)
                    encodedSize += crl.Length + EncodingOverhead;
                foreach (byte[] ocsp in OcspResponses)
                    encodedSize += ocsp.Length + EncodingOverhead;
                EncodedSize = encodedSize;

                _collected = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Requests OCSP status for the chain element at position, using the next element as
        /// issuer, with both reparsed as BouncyCastle certificates. It returns false and adds
        /// nothing on a null response or any exception, such as a chain too short to have position
        /// + 1.
        /// </summary>
        private bool AddOcspResponse(X509Chain chain, int position)
        {
            try
            {
                X509CertificateParser parser = new X509CertificateParser();
                byte[] ocspResponse = DigitalCertificate.GetOcspResponse(
                    parser.ReadCertificate(chain.ChainElements[position].Certificate.RawData),
                    parser.ReadCertificate(chain.ChainElements[position + 1].Certificate.RawData));

                if (ocspResponse == null)
                    return false;

                OcspResponses.Add(ocspResponse);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void AddCrl(X509Certificate2 certificate, int maxCrlSize)
        {
            string crlUrl = DigitalCertificate.GetCrlUrl(certificate, false);
            if (string.IsNullOrEmpty(crlUrl))
                return;

            try
            {
                byte[] rawCrl = HttpTransport.Get(new Uri(crlUrl));
                byte[] der = CrlEncoding.ToDer(rawCrl);
                // The size limit applies after DER conversion. For example, a 300000-byte CRL with
                // maxCrlSize 200000 is dropped without error.
                if (der.Length > maxCrlSize)
                    return;

                // Validate the DER is a parseable CRL before embedding.
                new X509Crl(CertificateList.GetInstance(Asn1Object.FromByteArray(der)));

                Crls.Add(der);
            }
            catch (Exception)
            {
            }
        }
    }
}
