/*
 * Sends blocking HTTP GET and POST requests through WebRequest and returns each response body as a
 * byte array. The entry points check their arguments, Post builds the Basic credential string, and
 * the private senders configure the request, then read the body with ReadToEnd. Each send first
 * calls EnableTlsProtocols, which can change the process-wide ServicePointManager protocol
 * setting. Timeouts are in milliseconds, as WebRequest.Timeout expects.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MiroDor
{
   /// <summary>
   /// Provides HTTP utility methods.
   /// </summary>
   internal static class HttpTransport
   {
      private const string UserAgent = "MiroDor";

      /// <summary>
      /// Read on each access rather than cached, so a change to that setting affects every later
      /// one-argument Get.
      /// </summary>
      internal static int DefaultDownloadTimeout { get { return Certificates.DigitalCertificate.Timeout; } }

      internal static byte[] Get(Uri url)
      {
         return Get(url, DefaultDownloadTimeout);
      }

      internal static byte[] Get(Uri url, int timeout)
      {
         if (url == null)
            throw new ArgumentNullException("url");

         return SendGet(url, timeout);
      }

      internal static byte[] Post(
         Uri url,
         byte[] content,
         string contentType,
         int timeout,
         string accept = null,
         string userAgent = null,
         string userName = null,
         string password = null,
         X509Certificate clientCertificate = null)
      {
         if (url == null)
            throw new ArgumentNullException("url");
         if (content == null)
            throw new ArgumentNullException("content");

         // A null or empty user name sends no Authorization header; a null password concatenates
         // as an empty string, so user "a" with no password yields the pair "a:". Encoding.ASCII
         // turns characters outside ASCII into '?', so such names and passwords are not sent as
         // typed.
         string basicCredentials = string.IsNullOrEmpty(userName)
            ? null
            : Convert.ToBase64String(Encoding.ASCII.GetBytes(userName + ":" + password));

         return SendPost(url, content, contentType, timeout, accept, userAgent, basicCredentials, clientCertificate);
      }

      /// <summary>
      /// Copies from the stream's current position to its end; the input stream is left open for
      /// the caller to dispose.
      /// </summary>
      internal static byte[] ReadToEnd(Stream stream)
      {
         using (MemoryStream output = new MemoryStream())
         {
            stream.CopyTo(output);
            return output.ToArray();
         }
      }

      private static byte[] SendGet(Uri url, int timeout)
      {
         EnableTlsProtocols();
         // WebRequest.Create picks the request class by URI scheme, so this path also serves
         // non-HTTP schemes; the user agent is set only when the result is an HttpWebRequest.
         WebRequest request = WebRequest.Create(url);
         // Only Timeout is set here; unlike SendPost, ReadWriteTimeout keeps its default while the
         // body is read.
         request.Timeout = timeout;
         HttpWebRequest http = request as HttpWebRequest;
         if (http != null)
            http.UserAgent = UserAgent;

         using (WebResponse response = request.GetResponse())
         using (Stream stream = response.GetResponseStream())
         {
            return ReadToEnd(stream);
         }
      }

      private static byte[] SendPost(
         Uri url,
         byte[] content,
         string contentType,
         int timeout,
         string accept,
         string userAgent,
         string basicCredentials,
         X509Certificate clientCertificate)
      {
         EnableTlsProtocols();
         // The direct cast means a URI whose scheme does not yield an HttpWebRequest throws
         // InvalidCastException here.
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
         request.Method = "POST";
         request.Timeout = timeout;
         request.ReadWriteTimeout = timeout;
         request.ContentType = contentType;
         // The length and all headers must be set before GetRequestStream below, because
         // HttpWebRequest rejects changes once the request stream has been opened.
         request.ContentLength = content.Length;

         if (accept != null)
            request.Accept = accept;
         if (userAgent != null)
            request.UserAgent = userAgent;
         if (basicCredentials != null)
            request.Headers.Add("Authorization", "Basic " + basicCredentials);
         if (clientCertificate != null)
            request.ClientCertificates.Add(clientCertificate);

         // Disposing the request stream completes the body, which must happen before GetResponse
         // is called.
         using (Stream requestStream = request.GetRequestStream())
         {
            requestStream.Write(content, 0, content.Length);
         }

         using (WebResponse response = request.GetResponse())
         using (Stream stream = response.GetResponseStream())
         {
            return ReadToEnd(stream);
         }
      }

      private static void EnableTlsProtocols()
      {
         // If the platform rejects these protocol flags with NotSupportedException, the current
         // setting is kept and the request goes ahead.
         try
         {
            // Zero means the system default is in force, so it is left as is and the OS chooses
            // the protocol; otherwise TLS 1.0, 1.1 and 1.2 are OR-ed in while keeping flags
            // already set, for every request in the process.
            if (ServicePointManager.SecurityProtocol != 0)
            {
               ServicePointManager.SecurityProtocol |=
                  SecurityProtocolType.Tls |
                  SecurityProtocolType.Tls11 |
                  SecurityProtocolType.Tls12;
            }
         }
         catch (NotSupportedException)
         {
         }
      }
   }
}
