/*
 * Public entry point for XAdES signing and verification of XML files and of detached content.
 * Callers set the signing options as properties, then call ApplyDigitalSignature, which validates
 * them and calls Sign. Sign builds the base signature through XadesSignedXml.Sign, then raises it
 * to the requested level by adding a time-stamp, validation data and an archive time-stamp through
 * XadesLtvHelper. AddArchiveTimestamp reopens an existing file and extends each signature that
 * XadesLtvHelper reports as carrying an archive time-stamp. The read and verify methods load the
 * file and delegate to XmlSignatureHelper, and both write paths call DeleteOutputAfterError on
 * failure before rethrowing.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using MiroDor.Certificates;
using MiroDor.Timestamping;

namespace MiroDor.Xml
{
    public class XadesSignature
    {
        /// <summary>
        /// 1048576 is 1024 × 1024; the constructor copies it into MaxCrlSize, which is passed on to
        /// XadesLtvHelper as its CRL size limit.
        /// </summary>
        private const int DefaultMaxCrlSize = 1048576;

        /// <summary>
        /// The signature policy (ETSI EN 319 132-1 SignaturePolicyIdentifier), set by
        /// <see cref="SetSignaturePolicyInformation"/>; null for a "no policy" signature.
        /// </summary>
        private XadesSignaturePolicy _signaturePolicy;

        /// <summary>
        /// The license check runs before any default is assigned. Policy and production place keep
        /// their null defaults, so a signature made with only the defaults declares neither of
        /// them.
        /// </summary>
        public XadesSignature(string librarySerialNumberLicense)
        {
            Licensing.CheckLicense(librarySerialNumberLicense);
            // XadesSignedXml.Sign repeats this registration, so signing does not depend on it
            // having happened here.
            XmlSignatureHelper.RegisterRsaSignatureDescriptions();
            SignatureStandard = XadesSignatureStandard.XadesB;
            TimeStamping = new TimestampSettings();
            LtvLevel = XadesLtvLevel.IncludeOcspOnly;
            MaxCrlSize = DefaultMaxCrlSize;
            HashAlgorithm = MiroDor.HashAlgorithm.SHA256;
            SignaturePackaging = XadesSignaturePackaging.Enveloped;
            CommitmentType = XadesCommitmentType.None;
        }

        public X509Certificate2 DigitalSignatureCertificate { get; set; }

        public XadesSignatureStandard SignatureStandard { get; set; }

        public TimestampSettings TimeStamping { get; set; }

        public XadesLtvLevel LtvLevel { get; set; }

        public int MaxCrlSize { get; set; }

        public MiroDor.HashAlgorithm HashAlgorithm { get; set; }

        public XadesSignaturePackaging SignaturePackaging { get; set; }

        public XadesCommitmentType CommitmentType { get; set; }

        public XadesProductionPlace SignatureProductionPlace { get; set; }

        /// <summary>
        /// Sets the signature policy that the generated signatures will declare
        /// (<c>xades:SignaturePolicyIdentifier</c> in SignedSignatureProperties).
        /// </summary>
        /// <param name="policyIdentifier">
        /// The policy identifier: an OID written as dotted digits or as an <c>urn:oid:</c> URI,
        /// or a URI that is the policy identifier itself (for example the policy document URL or an
        /// eIDAS reference).
        /// </param>
        /// <param name="policyHash">
        /// The hash of the signature policy document, written in the signature's Reference element.
        /// </param>
        /// <param name="policyDigestAlgorithm">
        /// The policy digest algorithm; the canonical name is used (<c>SHA1</c>, <c>SHA256</c>,
        /// <c>SHA384</c> or <c>SHA512</c>).
        /// </param>
        /// <param name="policyUrl">
        /// Optional policy URI; when not null it is written as the SigPolicyQualifier
        /// (<c>SPURI</c>) element and points to the policy document.
        /// </param>
        public void SetSignaturePolicyInformation(
            string policyIdentifier, byte[] policyHash,
            string policyDigestAlgorithm, string policyUrl)
        {
            // Create returns null for a null or empty identifier, so calling this with an empty
            // identifier clears a policy set earlier.
            _signaturePolicy = XadesSignaturePolicy.Create(
                policyIdentifier, policyHash, policyDigestAlgorithm, policyUrl);
        }

        public int GetNumberOfSignatures(string inputFile)
        {
            // Counts what GetSignatureElements finds in the whole loaded document, including
            // co-signatures that earlier signing runs appended to the same root.
            XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
            return XmlSignatureHelper.GetSignatureElements(document).Count;
        }

        public int GetNumberOfSignatures(Stream inputFile)
        {
            XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
            return XmlSignatureHelper.GetSignatureElements(document).Count;
        }

        public X509Certificate2 GetDigitalSignatureCertificate(string inputFile)
        {
            // Index 0 selects the first signature element that XmlSignatureHelper finds.
            return GetDigitalSignatureCertificate(inputFile, 0);
        }

        public X509Certificate2 GetDigitalSignatureCertificate(Stream inputFile)
        {
            return GetDigitalSignatureCertificate(inputFile, 0);
        }

        public X509Certificate2 GetDigitalSignatureCertificate(string inputFile, int signatureIndex)
        {
            XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
            return XmlSignatureHelper.GetSignatureCertificate(
                XmlSignatureHelper.GetSignatureElement(document, signatureIndex));
        }

        public X509Certificate2 GetDigitalSignatureCertificate(Stream inputFile, int signatureIndex)
        {
            XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
            return XmlSignatureHelper.GetSignatureCertificate(
                XmlSignatureHelper.GetSignatureElement(document, signatureIndex));
        }

        public string GetSignatureAlgorithm(string inputFile)
        {
            XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
            // Only the first signature is inspected, so on a co-signed document any later
            // signature's algorithm is not reported.
            return XmlSignatureHelper.GetSignatureAlgorithm(
                document, XmlSignatureHelper.GetSignatureElement(document, 0));
        }

        public string GetSignatureAlgorithm(Stream inputFile)
        {
            XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
            return XmlSignatureHelper.GetSignatureAlgorithm(
                document, XmlSignatureHelper.GetSignatureElement(document, 0));
        }

        public bool VerifyDigitalSignature(string inputFile)
        {
            Licensing.ShowDemoMessage();
            // Delegates the whole decision to VerifyAllSignatures on the freshly loaded document;
            // no certificate is supplied.
            return XmlSignatureHelper.VerifyAllSignatures(XmlSignatureHelper.LoadDocument(inputFile, true));
        }

        public bool VerifyDigitalSignature(Stream inputFile)
        {
            Licensing.ShowDemoMessage();
            return XmlSignatureHelper.VerifyAllSignatures(XmlSignatureHelper.LoadDocument(inputFile, true));
        }

        public bool VerifyDigitalSignature(string inputFile, int signatureIndex)
        {
            Licensing.ShowDemoMessage();
            XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
            // The cast gives the null argument a type, so the overload that takes an
            // X509Certificate2 is chosen.
            return XmlSignatureHelper.VerifySignature(
                document, XmlSignatureHelper.GetSignatureElement(document, signatureIndex), (X509Certificate2)null);
        }

        public bool VerifyDigitalSignature(Stream inputFile, int signatureIndex)
        {
            Licensing.ShowDemoMessage();
            XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
            return XmlSignatureHelper.VerifySignature(
                document, XmlSignatureHelper.GetSignatureElement(document, signatureIndex), (X509Certificate2)null);
        }

        public bool VerifyDigitalSignature(string inputFile, X509Certificate2 certificate)
        {
            Licensing.ShowDemoMessage();
            // Delegates to VerifyAnySignatureWithCertificate, which receives the caller's
            // certificate together with the loaded document.
            return XmlSignatureHelper.VerifyAnySignatureWithCertificate(
                XmlSignatureHelper.LoadDocument(inputFile, true), certificate);
        }

        public bool VerifyDigitalSignature(Stream inputFile, X509Certificate2 certificate)
        {
            Licensing.ShowDemoMessage();
            return XmlSignatureHelper.VerifyAnySignatureWithCertificate(
                XmlSignatureHelper.LoadDocument(inputFile, true), certificate);
        }

        /// <summary>
        /// Verifies a detached signature against its external content
        /// (created with <see cref="XadesSignaturePackaging.Detached"/>).
        /// </summary>
        /// <param name="signatureFile">The detached signature XML file.</param>
        /// <param name="originalFile">The file with the original (signed) content.</param>
        public bool VerifyDigitalSignature(string signatureFile, string originalFile)
        {
            Licensing.ShowDemoMessage();
            // The original file is checked before the signature file is loaded, so a missing
            // original surfaces as a FileNotFoundException that carries its path.
            if (!File.Exists(originalFile))
            {
                throw new FileNotFoundException("The original (signed) file cannot be found.", originalFile);
            }
            // ReadDetachedContent reads the original fully into memory and names it by file name
            // alone, so the content is matched by that name and not by the full path.
            return XmlSignatureHelper.VerifyAllSignatures(
                XmlSignatureHelper.LoadDocument(signatureFile, true), ReadDetachedContent(originalFile));
        }

        /// <summary>
        /// Verifies a detached signature against its external content and a specific certificate.
        /// </summary>
        /// <param name="signatureFile">The detached signature XML file.</param>
        /// <param name="originalFile">The file with the original (signed) content.</param>
        public bool VerifyDigitalSignature(string signatureFile, string originalFile, X509Certificate2 certificate)
        {
            Licensing.ShowDemoMessage();
            if (!File.Exists(originalFile))
            {
                throw new FileNotFoundException("The original (signed) file cannot be found.", originalFile);
            }
            return XmlSignatureHelper.VerifyAnySignatureWithCertificate(
                XmlSignatureHelper.LoadDocument(signatureFile, true), certificate,
                ReadDetachedContent(originalFile));
        }

        public void ApplyDigitalSignature(string inputFile, string outputFile)
        {
            try
            {
                // Checks run from cheap to costly, and all of them run before Sign logs on to the
                // token or reads any content.
                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }
                if (DigitalSignatureCertificate == null)
                {
                    throw new NullReferenceException("Digital certificate is not set.");
                }
                // Every level above XAdES-B needs at least a signature time-stamp. For example,
                // SignatureStandard = XadesLT with TimeStamping.ServerUrl null fails here, before
                // any output is written.
                if (SignatureStandard != XadesSignatureStandard.XadesB && !HasTimestampServer)
                {
                    throw new ArgumentException("TimeStamping.ServerUrl must be set for XAdES-T, XAdES-LT and XAdES-LTA signatures.");
                }

                string signatureMethodUri, digestMethodUri;
                XmlSignatureHelper.GetAlgorithmUris(HashAlgorithm, out signatureMethodUri, out digestMethodUri);

                // For detached packaging, Sign writes a new document that holds only the signature
                // to outputFile. If that path were the signed file, the signed content would be
                // overwritten by its own signature.
                if (SignaturePackaging == XadesSignaturePackaging.Detached && XmlSignatureHelper.IsSameFile(inputFile, outputFile))
                {
                    throw new ArgumentException("For a detached signature the output (signature) file must be different from the signed file.");
                }

                Sign(inputFile, outputFile);
                return;
            }
            catch
            {
                // Both paths go to DeleteOutputAfterError, and the bare throw rethrows the
                // original exception with its stack trace.
                XmlSignatureHelper.DeleteOutputAfterError(inputFile, outputFile);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so an external signature provider that Sign took
                // through XadesSignedXml is released after every call.
                DigitalCertificate.ReleaseExternalSignatureProvider();
            }
        }

        /// <summary>
        /// Adds an archive time-stamp (xades141:ArchiveTimeStamp) to every enveloped XAdES-LTA
        /// signature of the document, after adding the validation data of its time-stamps.
        /// </summary>
        public void AddArchiveTimestamp(string inputFile, string outputFile)
        {
            // A null DetachedContent makes the private overload verify and time-stamp the
            // signatures as enveloped.
            AddArchiveTimestamp(inputFile, outputFile, (DetachedContent)null);
        }

        /// <summary>
        /// Adds an XAdES-A to a detached LTA signature; the original (signed) file must be provided.
        /// </summary>
        public void AddArchiveTimestamp(string signatureFile, string outputFile, string originalFile)
        {
            if (!File.Exists(originalFile))
            {
                throw new FileNotFoundException("The original (signed) file cannot be found.", originalFile);
            }
            // The archive time-stamp is saved to outputFile, so writing to the original's path
            // would replace the signed content.
            if (XmlSignatureHelper.IsSameFile(originalFile, outputFile))
            {
                throw new ArgumentException("The output (signature) file must be different from the original (signed) file.");
            }
            AddArchiveTimestamp(signatureFile, outputFile, ReadDetachedContent(originalFile));
        }

        private bool HasTimestampServer
        {
            // Only a null TimeStamping or a null ServerUrl counts as missing; the URL's content is
            // not examined here.
            get { return TimeStamping != null && TimeStamping.ServerUrl != null; }
        }

        /// <summary>
        /// Unlike ApplyDigitalSignature, this path does not log on to a token or release an
        /// external provider; it only verifies, adds unsigned data and saves.
        /// </summary>
        private void AddArchiveTimestamp(string inputFile, string outputFile, DetachedContent detached)
        {
            try
            {
                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }
                if (!HasTimestampServer)
                {
                    throw new ArgumentException("TimeStamping.ServerUrl must be set to add an archive time-stamp.");
                }
                Licensing.ShowDemoMessage();

                // The document is loaded once, and every qualifying signature is extended in that
                // same in-memory tree before a single save.
                XmlDocument document = XmlSignatureHelper.LoadDocument(inputFile, true);
                var signatures = XmlSignatureHelper.GetSignatureElements(document);
                int archived = 0;
                for (int i = 0; i < signatures.Count; i++)
                {
                    // Signatures that XadesLtvHelper does not report as already carrying an
                    // archive time-stamp are left untouched.
                    if (!XadesLtvHelper.HasArchiveTimestamp(signatures[i]))
                    {
                        continue;
                    }
                    // A signature that no longer verifies stops the whole run, so no output file
                    // is saved with some signatures extended and others not. The exception names
                    // the failing index.
                    if (!XmlSignatureHelper.VerifySignature(document, signatures[i], (X509Certificate2)null, detached))
                    {
                        throw new System.Security.Cryptography.CryptographicException(
                            "The signature with index " + i.ToString() + " is not valid; the archive time-stamp cannot be added.");
                    }
                    // Validation data for the existing time-stamps is added before the new archive
                    // time-stamp is appended to the same signature.
                    XadesLtvHelper.AddTimestampValidationData(signatures[i], LtvLevel, MaxCrlSize);
                    XadesLtvHelper.AddArchiveTimestamp(signatures[i], TimeStamping, detached);
                    archived++;
                }
                // When no signature qualified, an exception replaces a silent copy of the input,
                // and the output is never written.
                if (archived == 0)
                {
                    throw new System.Security.Cryptography.CryptographicException(
                        "The document has no XAdES-LTA signature (xades141:ArchiveTimeStamp not found).");
                }
                XmlSignatureHelper.SaveDocument(document, outputFile);
            }
            catch
            {
                XmlSignatureHelper.DeleteOutputAfterError(inputFile, outputFile);
                throw;
            }
        }

        private void Sign(string inputFile, string outputFile)
        {
            Licensing.ShowDemoMessage();

            // The token logon happens before any content is read, so a failed logon leaves no
            // partial output.
            DigitalCertificate.LogOnEToken(DigitalSignatureCertificate);

            // PreserveWhitespace keeps the loaded whitespace, so the saved file contains the same
            // text nodes that the references were digested over.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            DetachedContent detached = null;
            // For detached packaging the document stays empty, and XadesSignedXml.AppendSignature
            // makes the signature its root element. For enveloped packaging the input is loaded
            // and EnsureCoSigningAllowed may reject it before signing.
            if (SignaturePackaging == XadesSignaturePackaging.Detached)
            {
                detached = ReadDetachedContent(inputFile);
            }
            else
            {
                document.Load(inputFile);
                XmlSignatureHelper.EnsureCoSigningAllowed(document);
            }

            XadesSignedPropertiesOptions options = new XadesSignedPropertiesOptions
            {
                CommitmentType = CommitmentType,
                Policy = _signaturePolicy,
                ProductionPlace = SignatureProductionPlace
            };

            // Returns the signature element already placed inside document, so the steps below
            // extend the very element that SaveDocument writes.
            XmlElement signature = XadesSignedXml.Sign(
                DigitalSignatureCertificate, document, detached, HashAlgorithm, options);

            // A signature time-stamp is added for every level above B, and also for B whenever a
            // server URL is set. For example, XadesB with ServerUrl set still gets one.
            if (SignatureStandard != XadesSignatureStandard.XadesB || HasTimestampServer)
            {
                XadesLtvHelper.AddSignatureTimestamp(signature, TimeStamping);
            }
            // Levels stack: LT adds validation data to the time-stamped signature, and LTA adds
            // that plus an archive time-stamp. Passing detached lets the archive time-stamp also
            // cover the external content.
            if (SignatureStandard == XadesSignatureStandard.XadesLT || SignatureStandard == XadesSignatureStandard.XadesLTA)
            {
                XadesLtvHelper.AddValidationData(
                    signature, DigitalSignatureCertificate, LtvLevel, MaxCrlSize);
            }
            if (SignatureStandard == XadesSignatureStandard.XadesLTA)
            {
                XadesLtvHelper.AddArchiveTimestamp(signature, TimeStamping, detached);
            }

            XmlSignatureHelper.SaveDocument(document, outputFile);
        }

        private static DetachedContent ReadDetachedContent(string file)
        {
            // Path.GetFileName strips the folder, so a path such as docs\a.pdf yields the name
            // "a.pdf". The whole file is held in memory as bytes.
            return new DetachedContent(Path.GetFileName(file), File.ReadAllBytes(file));
        }
    }
}
