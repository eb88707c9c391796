using System;
using System.Security.Cryptography;

namespace MiroDor.Timestamping
{
    /// <summary>
    /// RFC 3161 time-stamp server settings. A signature is time-stamped when ServerUrl is set.
    /// </summary>
    public class TimestampSettings
    {
        public Uri ServerUrl { get; set; }

        /// <summary>
        /// When set, the request carries Basic credentials.
        /// </summary>
        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Policy the server is asked to time-stamp under; null lets the server choose.
        /// </summary>
        public Oid PolicyOid { get; set; }

        public bool UseNonce { get; set; }

        /// <summary>
        /// Hash algorithm of the time-stamp imprint.
        /// </summary>
        public HashAlgorithm HashAlgorithm { get; set; } = HashAlgorithm.SHA256;

        /// <summary>
        /// Posts an encoded time-stamp request to ServerUrl and returns the encoded response.
        /// </summary>
        public byte[] GetTSAResponse(byte[] request)
        {
            return HttpTransport.Post(ServerUrl, request, "application/timestamp-query", HttpTransport.DefaultDownloadTimeout,
                "application/timestamp-reply", null, UserName, Password);
        }
    }
}
