using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;

namespace MiroDor.Timestamping
{
    /// <summary>
    /// What an RFC 3161 time-stamp token says.
    /// </summary>
    public class TimestampInfo
    {
        /// <summary>
        /// Parses an encoded time-stamp token (a CMS SignedData content info).
        /// </summary>
        public TimestampInfo(byte[] encodedToken)
        {
            TimeStampToken token = new TimeStampToken(new CmsSignedData(encodedToken));
            SignatureTime = token.TimeStampInfo.GenTime;

            IEnumerator certificates = token.GetCertificates("Collection").GetMatches(token.SignerID).GetEnumerator();
            if (certificates.MoveNext())
                TsaCertificate = new X509Certificate2(((Org.BouncyCastle.X509.X509Certificate)certificates.Current).GetEncoded());

            Accuracy accuracy = token.TimeStampInfo.TstInfo.Accuracy;
            if (accuracy != null)
            {
                Accuracy = new TimestampAccuracy
                {
                    Seconds = accuracy.Seconds != null ? accuracy.Seconds.Value.ToString() : "0",
                    Milliseconds = accuracy.Millis != null ? accuracy.Millis.Value.ToString() : "0",
                    Microseconds = accuracy.Micros != null ? accuracy.Micros.Value.ToString() : "0"
                };
            }
        }

        /// <summary>
        /// Time of the time-stamp (UTC).
        /// </summary>
        public DateTime SignatureTime { get; private set; }

        /// <summary>
        /// Certificate of the time-stamp authority, when the token carries it.
        /// </summary>
        public X509Certificate2 TsaCertificate { get; private set; }

        /// <summary>
        /// Accuracy of the time, when the token gives one.
        /// </summary>
        public TimestampAccuracy Accuracy { get; private set; }
    }
}
