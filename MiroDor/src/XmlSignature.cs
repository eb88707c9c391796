/*
 * Signs XML documents with an enveloped XML-DSig signature made from a configured X.509
 * certificate, and reads back or verifies such signatures. Each operation has one overload for a
 * file path and one for a stream. Every reader loads the whole document into an XmlDocument, finds
 * Signature elements in the XML-DSig namespace, and then works on the first of them through
 * SignedXml. The public properties are shared state that is read at call time: the certificate and
 * the switches shape the next signature, and RemoveWhitespaces also decides how every reader
 * parses its input. The license check runs in the constructor, which throws if the check fails, so
 * an instance only exists after that check has passed.
 */
using MiroDor.Certificates;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace MiroDor
{
    /// <summary>
    /// Keeps no state between calls except its properties. Each method opens its input afresh, so
    /// one instance can read and sign many documents in turn.
    /// </summary>
    public class XmlSignature
    {
        /// <summary>
        /// Supplies the private key that signs and the certificate that is embedded.
        /// ApplyDigitalSignature on a path throws if it is null, and SignXml accepts only DSA or
        /// RSA keys.
        /// </summary>
        public X509Certificate2 DigitalSignatureCertificate { get; set; }
        /// <summary>
        /// When true, the signature's KeyInfo carries the public key as a DSAKeyValue or
        /// RSAKeyValue clause, chosen by the certificate's key algorithm.
        /// </summary>
        public bool IncludeKeyInfo { get; set; }

        /// <summary>
        /// When true, KeyInfo carries the raw certificate in X509Data.
        /// GetDigitalSignatureCertificate and the verifiers that take no certificate read it back
        /// from there.
        /// </summary>
        public bool IncludeSignatureCertificate { get; set; }

        /// <summary>
        /// Assigned to XmlDocument.PreserveWhitespace before each reader loads its input. True
        /// keeps whitespace-only text nodes, and false lets the parser drop insignificant
        /// whitespace. Canonicalization digests whatever text nodes remain, so this choice changes
        /// the hash.
        /// </summary>
        public bool RemoveWhitespaces { get; set; }

        /// <summary>
        /// Chooses the canonicalization that SignXml uses both for SignedInfo and as the
        /// reference's last transform. A value matching none of the four handled cases falls back
        /// to inclusive C14N.
        /// </summary>
        public XmlSignatureType SignatureType { get; set; }

        public XmlSignature(string librarySerialNumberLicense)
        {
            try
            {
                Licensing.CheckLicense(librarySerialNumberLicense);
            }
            catch (Exception ex)
            {
                // Only the message text of the licensing failure is carried over; the original
                // exception is not attached as InnerException.
                throw new ArgumentException("Licensing error: " + ex.Message);
            }

            // Defaults: embed both the key value and the certificate, keep whitespace, and use
            // inclusive canonicalization without comments.
            IncludeKeyInfo = true;
            IncludeSignatureCertificate = true;
            RemoveWhitespaces = true;
            SignatureType = XmlSignatureType.Default;
        }

        /// <summary>
        /// Counts every element named Signature in the XML-DSig namespace anywhere in the tree,
        /// nested ones included. Elements with that local name in another namespace are not
        /// counted. For example, a root holding two sibling ds:Signature elements gives 2. A
        /// missing path throws FileNotFoundException before any parsing, and malformed XML throws
        /// from Load.
        /// </summary>
        public int GetNumberOfSignatures(string inputFile)
        {
            try
            {
                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }

                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl); // get number of Signature tags

                return nodeList.Count;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gives the same count as the path overload, but reads from the stream's current position.
        /// Nothing here rewinds the stream, so a caller that passes the same stream to another
        /// method must reset its position first.
        /// </summary>
        public int GetNumberOfSignatures(Stream inputFile)
        {
            try
            {
                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl); // get number of Signature tags

                return nodeList.Count;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the certificate embedded in the first signature. After LoadXml parses that
        /// Signature, KeyInfo is turned back into XML, and the text of its first X509Certificate
        /// element is Base64-decoded into an X509Certificate2. No signature gives a
        /// CryptographicException. A signature without an X509Certificate element makes Item(0)
        /// null, so the call fails with NullReferenceException. The returned certificate is not
        /// checked against the signature; VerifyDigitalSignature does that.
        /// </summary>
        public X509Certificate2 GetDigitalSignatureCertificate(string inputFile)
        {
            try
            {
                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }

                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var signedXml = new SignedXml(doc);
                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl); // get number of Signature tags

                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureNoDigitalSignatures);
                }

                // nodeList[0] is the first Signature in document order, so any later signatures
                // are ignored by this method.
                signedXml.LoadXml((XmlElement)nodeList[0]); // read signature and certificate

                var cert = new X509Certificate2(Convert.FromBase64String(signedXml.Signature.KeyInfo.GetXml().GetElementsByTagName("X509Certificate").Item(0).InnerText));
                cert.GetSerialNumber();

                return cert;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Stream twin of the path overload. It reads from the stream's current position and does
        /// no existence check, so an unreadable or empty stream fails inside Load.
        /// </summary>
        public X509Certificate2 GetDigitalSignatureCertificate(Stream inputFile)
        {
            try
            {
                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var signedXml = new SignedXml(doc);
                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl); // get number of Signature tags

                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureNoDigitalSignatures);
                }

                signedXml.LoadXml((XmlElement)nodeList[0]); // read signature and certificate

                var cert = new X509Certificate2(Convert.FromBase64String(signedXml.Signature.KeyInfo.GetXml().GetElementsByTagName("X509Certificate").Item(0).InnerText));
                cert.GetSerialNumber();

                return cert;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Reports the SignatureMethod URI of the first signature with its namespace part stripped
        /// and the rest in upper case. It throws the same way as GetDigitalSignatureCertificate
        /// when there is no signature.
        /// </summary>
        public string GetSignatureAlgorithm(string inputFile)
        {
            try
            {
                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }

                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var signedXml = new SignedXml(doc);
                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl); // get number of Signature tags

                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureNoDigitalSignatures);
                }

                signedXml.LoadXml((XmlElement)nodeList[0]); // read signature and certificate

                return signedXml.SignedInfo.SignatureMethod.Replace("http://www.w3.org/2000/09/xmldsig#", string.Empty).Replace("http://www.w3.org/2001/04/xmldsig-more#", string.Empty).ToUpper();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Stream twin of the path overload, with the same stripping. Nothing here rewinds the
        /// stream.
        /// </summary>
        public string GetSignatureAlgorithm(Stream inputFile)
        {
            try
            {
                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var signedXml = new SignedXml(doc);
                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl); // get number of Signature tags

                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureNoDigitalSignatures);
                }

                signedXml.LoadXml((XmlElement)nodeList[0]); // read signature and certificate

                return signedXml.SignedInfo.SignatureMethod.Replace("http://www.w3.org/2000/09/xmldsig#", string.Empty).Replace("http://www.w3.org/2001/04/xmldsig-more#", string.Empty).ToUpper();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Requires exactly one signature. It checks that signature against the key material the
        /// signature itself carries and returns false on a mismatch. Zero signatures or two or more
        /// throw CryptographicException instead of returning false.
        /// </summary>
        public bool VerifyDigitalSignature(string inputFile)
        {
            try
            {
                Licensing.ShowDemoMessage();

                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }

                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var signedXml = new SignedXml(doc);
                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl); // get number of Signature tags

                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureNoDigitalSignatures);
                }

                // A document with several signatures is rejected rather than judged by the first
                // one, so a true result always covers the only signature present.
                if (nodeList.Count >= 2)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureMoreThanOneSignature);
                }

                signedXml.LoadXml((XmlElement)nodeList[0]); // read signature and certificate

                // The signature must hold for the certificate it carries (the one GetDigitalSignatureCertificate
                // returns), not for any key it names; without a certificate, for its key value.
                XmlNodeList certificates = signedXml.Signature.KeyInfo.GetXml().GetElementsByTagName("X509Certificate");
                // The true flag makes CheckSignature test only the cryptographic signature against
                // the certificate's public key. Chain trust, expiry and key usage are not checked,
                // so an expired or untrusted certificate can still give true.
                return certificates.Count > 0 ? signedXml.CheckSignature(new X509Certificate2(Convert.FromBase64String(certificates[0].InnerText)), true) : signedXml.CheckSignature();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Stream twin of the path overload, with the same exactly-one-signature rule and the same
        /// choice between the embedded certificate and the key value.
        /// </summary>
        public bool VerifyDigitalSignature(Stream inputFile)
        {
            try
            {
                Licensing.ShowDemoMessage();

                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var signedXml = new SignedXml(doc);
                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl); // get number of Signature tags

                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureNoDigitalSignatures);
                }

                if (nodeList.Count >= 2)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureMoreThanOneSignature);
                }

                signedXml.LoadXml((XmlElement)nodeList[0]); // read signature and certificate

                // The signature must hold for the certificate it carries (the one GetDigitalSignatureCertificate
                // returns), not for any key it names; without a certificate, for its key value.
                XmlNodeList certificates = signedXml.Signature.KeyInfo.GetXml().GetElementsByTagName("X509Certificate");
                return certificates.Count > 0 ? signedXml.CheckSignature(new X509Certificate2(Convert.FromBase64String(certificates[0].InnerText)), true) : signedXml.CheckSignature();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Verifies against a certificate supplied by the caller and ignores whatever KeyInfo
        /// carries. This works even for signatures made with both IncludeKeyInfo and
        /// IncludeSignatureCertificate off, which leaves nothing embedded to check against.
        /// </summary>
        public bool VerifyDigitalSignature(string inputFile, X509Certificate2 certificate)
        {
            try
            {
                Licensing.ShowDemoMessage();

                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }

                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var signedXml = new SignedXml(doc);
                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);                   // get number of Signature tags

                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureNoDigitalSignatures);
                }

                if (nodeList.Count >= 2)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureMoreThanOneSignature);
                }

                signedXml.LoadXml((XmlElement)nodeList[0]);                             // read signature and certificate

                // As with the embedded-certificate path, the true flag limits the check to the
                // signature; whether the caller's certificate is trusted or current is left to the
                // caller.
                return signedXml.CheckSignature(certificate, true);                     // verify with external certificate
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Stream twin of the external-certificate verifier. It reads from the stream's current
        /// position.
        /// </summary>
        public bool VerifyDigitalSignature(Stream inputFile, X509Certificate2 certificate)
        {
            try
            {
                Licensing.ShowDemoMessage();

                var doc = new XmlDocument
                {
                    PreserveWhitespace = RemoveWhitespaces
                };

                doc.Load(inputFile);

                var signedXml = new SignedXml(doc);
                var nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);                   // get number of Signature tags

                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureNoDigitalSignatures);
                }

                if (nodeList.Count >= 2)
                {
                    throw new CryptographicException(CustomExceptions.XMLSignatureMoreThanOneSignature);
                }

                signedXml.LoadXml((XmlElement)nodeList[0]);                             // read signature and certificate

                return signedXml.CheckSignature(certificate, true);                     // verify with external certificate
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Signs the file at inputFile and writes the result to outputFile. Checks run in order:
        /// the input must exist, a certificate must be set, and the input must carry no signature
        /// yet. Only then does SignXml run.
        /// </summary>
        public void ApplyDigitalSignature(string inputFile, string outputFile)
        {
            // An output file that is already there (the input itself, say) is the user's: an error never deletes it.
            bool outputExisted = File.Exists(outputFile);
            try
            {
                if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException();
                }

                if (DigitalSignatureCertificate == null)
                {
                    // A missing certificate is reported as a NullReferenceException carrying a
                    // message, before any file is read for signing.
                    throw new NullReferenceException(CustomExceptions.DigitalCertificateIsNotSet);
                }

                // This reads and parses the input once just to count signatures; SignXml parses it
                // again. Rejecting any input that is already signed means a file produced here
                // passes the verifiers' one-signature rule.
                if (GetNumberOfSignatures(inputFile) >= 1)
                {
                    throw new CryptographicException(CustomExceptions.XMLNoMoreOneDigitalSignature);
                }

                SignXml(inputFile, outputFile);
            }
            catch
            {
                try
                {
                    // File.Delete does not throw for a path that does not exist, so a failure
                    // before anything was written is harmless here. Any other delete error is
                    // swallowed so that the original exception is the one that reaches the caller.
                    if (!outputExisted)
                        File.Delete(outputFile);
                }
                catch
                {
                    //ignored
                }

                // A bare throw rethrows the original exception with its stack trace, not the
                // cleanup's.
                throw;
            }
        }

        /// <summary>
        /// Goes straight to SignXml without the path overload's checks. There is no
        /// null-certificate test and no existing-signature test, so a stream that is already signed
        /// gets another Signature appended. Nothing clears the output stream after a failure.
        /// </summary>
        public void ApplyDigitalSignature(Stream inputStream, Stream outputStream)
        {
            try
            {
                SignXml(inputStream, outputStream);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the signature for the whole document and appends it under the root element. The
        /// steps are: pick the private key from the certificate's key algorithm, pick the
        /// canonicalization from SignatureType, optionally fill KeyInfo, add one reference with an
        /// enveloped transform, compute, then save.
        /// </summary>
        private void SignXml(string inputFile, string outputFile)
        {
            try
            {
                Licensing.ShowDemoMessage();

                DigitalCertificate.LogOnEToken(DigitalSignatureCertificate);

                // Without a private key nothing signs: SignedXml then refuses to compute the signature.
                DSA dsaKey = null;
                RSA rsaKey = null;
                // The key algorithm OID from the certificate is resolved to its friendly name; for
                // example, 1.2.840.113549.1.1.1 gives "RSA". The later branches compare against
                // that name.
                string keyAlgorithm = new Oid(DigitalSignatureCertificate.GetKeyAlgorithm()).FriendlyName;

                if (DigitalSignatureCertificate.HasPrivateKey)
                {
                    if (keyAlgorithm == "DSA")
                    {
                        dsaKey = DigitalSignatureCertificate.GetDSAPrivateKey();
                    }
                
                    if (keyAlgorithm == "RSA")
                    {
                        rsaKey = DigitalSignatureCertificate.GetRSAPrivateKey();
                    }

                    // Any other key algorithm is rejected here, but only when the certificate has
                    // a private key. Without one, control falls through with both keys null.
                    if (keyAlgorithm != "DSA" && keyAlgorithm != "RSA")
                    {
                        throw new ArgumentException(CustomExceptions.XMLSigningAlgorithmNotSupported);
                    }
                }

                var doc = new XmlDocument();
                doc.Load(inputFile);
                doc.PreserveWhitespace = RemoveWhitespaces;

                var signedXml = new SignedXml(doc);
                // This starting value is what signs when SignatureType matches none of the four
                // branches below.
                Transform canonicalizationMethod = new XmlDsigC14NTransform();

                if (SignatureType == XmlSignatureType.Default)
                {
                    canonicalizationMethod = new XmlDsigC14NTransform();
                }
                
                if (SignatureType == XmlSignatureType.DefaultWithComments)
                {
                    canonicalizationMethod = new XmlDsigC14NWithCommentsTransform();
                }
                
                if (SignatureType == XmlSignatureType.Exclusive)
                {
                    canonicalizationMethod = new XmlDsigExcC14NTransform();
                }
                
                if (SignatureType == XmlSignatureType.ExclusiveWithComments)
                {
                    canonicalizationMethod = new XmlDsigExcC14NWithCommentsTransform();
                }

                // SigningKey gets whichever key matched the algorithm name. If HasPrivateKey was
                // false, that key is still null at this point.
                if (keyAlgorithm == "DSA")
                {
                    signedXml.SigningKey = dsaKey;
                }
                
                if (keyAlgorithm == "RSA")
                {
                    signedXml.SigningKey = rsaKey;
                }

                // KeyInfo is built only if at least one flag is on. With both off, the signature
                // carries no key material, and only the VerifyDigitalSignature overloads that take
                // a certificate have a key to check against.
                if (IncludeKeyInfo || IncludeSignatureCertificate)
                {
                    var keyInfo = new KeyInfo();

                    if (IncludeKeyInfo)
                    {
                        if (keyAlgorithm == "DSA")
                        {
                            // The KeyValue clause is written from the private key object, but the
                            // resulting XML holds only its public parameters.
                            keyInfo.AddClause(new DSAKeyValue(dsaKey));
                        }
                        
                        if (keyAlgorithm == "RSA")
                        {
                            keyInfo.AddClause(new RSAKeyValue(rsaKey));
                        }
                    }

                    if (IncludeSignatureCertificate)
                    {
                        // GetRawCertData gives the DER bytes, and KeyInfoX509Data writes them as
                        // Base64 inside X509Certificate. That is the element
                        // GetDigitalSignatureCertificate and the verifiers decode.
                        keyInfo.AddClause(new KeyInfoX509Data(DigitalSignatureCertificate.GetRawCertData()));
                    }

                    signedXml.KeyInfo = keyInfo;
                }

                // SignedInfo gets the same algorithm URI as the reference's final transform, so
                // both the digested content and SignedInfo are canonicalized the same way.
                signedXml.SignedInfo.CanonicalizationMethod = canonicalizationMethod.Algorithm;

                // An empty URI refers to the whole document that contains the signature.
                var reference = new Reference
                {
                    Uri = ""
                };

                // Order matters here. The enveloped transform first removes the Signature element
                // from what is digested, so appending the signature to the root afterwards does
                // not change the digest. Canonicalization then serialises what remains.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(canonicalizationMethod);

                signedXml.AddReference(reference);
                signedXml.ComputeSignature();

                // GetXml returns the finished Signature element with SignedInfo, SignatureValue
                // and any KeyInfo.
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                // ImportNode copies the element, with all its children, into doc so that
                // AppendChild accepts it. The signature becomes the last child of the root
                // element.
                doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
                // The whole document is already in memory, so outputFile may equal inputFile; the
                // input is then overwritten with its signed form.
                doc.Save(outputFile);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Does the same work as the path version, step for step, but parses from the input
        /// stream's current position and writes the result into the output stream at its current
        /// position. Neither stream is rewound.
        /// </summary>
        private void SignXml(Stream inputStream, Stream outputStream)
        {
            try
            {
                Licensing.ShowDemoMessage();

                DigitalCertificate.LogOnEToken(DigitalSignatureCertificate);

                // Without a private key nothing signs: SignedXml then refuses to compute the signature.
                DSA dsaKey = null;
                RSA rsaKey = null;
                string keyAlgorithm = new Oid(DigitalSignatureCertificate.GetKeyAlgorithm()).FriendlyName;

                if (DigitalSignatureCertificate.HasPrivateKey)
                {
                    if (keyAlgorithm == "DSA")
                    {
                        dsaKey = DigitalSignatureCertificate.GetDSAPrivateKey();
                    }

                    if (keyAlgorithm == "RSA")
                    {
                        rsaKey = DigitalSignatureCertificate.GetRSAPrivateKey();
                    }

                    if (keyAlgorithm != "DSA" && keyAlgorithm != "RSA")
                    {
                        // As in the path version, an unsupported key algorithm is refused here
                        // only when the certificate has a private key.
                        throw new ArgumentException(CustomExceptions.XMLSigningAlgorithmNotSupported);
                    }
                }

                var doc = new XmlDocument();
                doc.Load(inputStream);
                doc.PreserveWhitespace = RemoveWhitespaces;

                var signedXml = new SignedXml(doc);
                Transform canonicalizationMethod = new XmlDsigC14NTransform();

                if (SignatureType == XmlSignatureType.Default)
                {
                    canonicalizationMethod = new XmlDsigC14NTransform();
                }

                if (SignatureType == XmlSignatureType.DefaultWithComments)
                {
                    canonicalizationMethod = new XmlDsigC14NWithCommentsTransform();
                }

                if (SignatureType == XmlSignatureType.Exclusive)
                {
                    canonicalizationMethod = new XmlDsigExcC14NTransform();
                }

                if (SignatureType == XmlSignatureType.ExclusiveWithComments)
                {
                    canonicalizationMethod = new XmlDsigExcC14NWithCommentsTransform();
                }

                if (keyAlgorithm == "DSA")
                {
                    signedXml.SigningKey = dsaKey;
                }

                if (keyAlgorithm == "RSA")
                {
                    signedXml.SigningKey = rsaKey;
                }

                if (IncludeKeyInfo || IncludeSignatureCertificate)
                {
                    var keyInfo = new KeyInfo();

                    if (IncludeKeyInfo)
                    {
                        if (keyAlgorithm == "DSA")
                        {
                            keyInfo.AddClause(new DSAKeyValue(dsaKey));
                        }

                        if (keyAlgorithm == "RSA")
                        {
                            keyInfo.AddClause(new RSAKeyValue(rsaKey));
                        }
                    }

                    if (IncludeSignatureCertificate)
                    {
                        keyInfo.AddClause(new KeyInfoX509Data(DigitalSignatureCertificate.GetRawCertData()));
                    }

                    signedXml.KeyInfo = keyInfo;
                }

                signedXml.SignedInfo.CanonicalizationMethod = canonicalizationMethod.Algorithm;

                var reference = new Reference
                {
                    Uri = ""
                };

                // Same ordering as the path version: the enveloped transform comes first so that
                // the appended Signature stays out of its own digest.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(canonicalizationMethod);

                signedXml.AddReference(reference);
                signedXml.ComputeSignature();

                XmlElement xmlDigitalSignature = signedXml.GetXml();

                doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
                // Save writes the signed document into outputStream. Whatever the stream held
                // before its current position is left untouched.
                doc.Save(outputStream);
            }
            catch
            {
                throw;
            }
        }
    }
}
