/*
 * Sends one request and returns the whole response body as a string. Get and Post both build the
 * request through Create, which sets the method, the timeout, optional gzip and extra headers, and
 * then read the body through ReadResponse. Post also writes a form-urlencoded body before reading.
 * Nothing is caught here, so network errors and non-success statuses reach the caller as
 * WebException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BrilaLix.hyperDroid.Common.HTTP
{
    /// <summary>
    /// Small HTTP client over HttpWebRequest: GET and form-urlencoded POST returning the body.
    /// </summary>
    public static class Client
    {
        /// <summary>
        /// HttpWebRequest applies this to GetResponse and GetRequestStream; reading the body is
        /// governed by ReadWriteTimeout, which is left at its default.
        /// </summary>
        private const int TIMEOUT_MS = 30000;

        public static string Get(string url, Dictionary<string, string> headers, bool gzip, string vmName)
        {
            // vmName is only logged; it does not change the request.
            Logger.Info("HTTP GET {0} (vm {1})", url, vmName);
            HttpWebRequest request = Create(url, "GET", headers, gzip);
            return ReadResponse(request);
        }

        public static string Post(string url, Dictionary<string, string> data, Dictionary<string, string> headers, bool gzip)
        {
            Logger.Info("HTTP POST {0}", url);
            HttpWebRequest request = Create(url, "POST", headers, gzip);
            // Keys and values are percent-escaped, and a null value becomes empty. For example,
            // {a:"x y", b:null} gives "a=x%20y&b=". A null data dictionary sends an empty body.
            string body = string.Join("&", (data ?? new Dictionary<string, string>()).Select(kv =>
                Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? string.Empty)));
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = bytes.Length;
            using (Stream s = request.GetRequestStream())
            {
                s.Write(bytes, 0, bytes.Length);
            }
            return ReadResponse(request);
        }

        private static HttpWebRequest Create(string url, string method, Dictionary<string, string> headers, bool gzip)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = TIMEOUT_MS;
            if (gzip)
            {
                // This makes the request ask for gzip and decompress the reply transparently;
                // without gzip the body is read as sent.
                request.AutomaticDecompression = DecompressionMethods.GZip;
            }
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> h in headers)
                {
                    // The indexer replaces any earlier value. Restricted headers such as
                    // Content-Type throw ArgumentException here.
                    request.Headers[h.Key] = h.Value;
                }
            }
            return request;
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // The body is decoded as UTF-8 whatever charset the server declares.
                return reader.ReadToEnd();
            }
        }
    }
}
