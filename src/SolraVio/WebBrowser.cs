/*
 * Fetches web pages over HTTP through one shared WebBrowser instance, returning the body as text,
 * an open response stream, or a configured request the caller sends itself. Each method builds its
 * own HttpWebRequest, derives its timeouts from the two 5000 ms constants, and routes through
 * Proxy when it is set. Setting Proxy once therefore affects every later call.
 */
using System;
using System.Net;
using System.IO;

namespace SolraVio
{
    public class WebBrowser
    {
        private static WebBrowser Browser;
        private const int MaxReadWriteTimeout = 5000;
        private const int MaxRequestTimeout = 5000;

        private WebBrowser()
        {
            // This is a process-wide setting, applied when the first instance is built, that
            // allows up to 100 concurrent connections per host.
            ServicePointManager.DefaultConnectionLimit = 100;
        }

        public static WebBrowser Instance()
        {
            if (Browser == null)
            {
                Browser = new WebBrowser();
            }
            return Browser;
        }

        public WebProxy Proxy { get; set; }

        /// <summary>
        /// Any exception from the request or the read is swallowed, so the result is an empty
        /// string rather than an error.
        /// </summary>
        public string GetPage(string url)
        {         
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = MaxRequestTimeout;
            request.ReadWriteTimeout = MaxReadWriteTimeout;

            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }

            var result = string.Empty;
            try
            {
                using (var responseStream = request.GetResponse().GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (var streamReader = new StreamReader(responseStream))
                        {
                            result = streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return result;
        }

        public string GetPageITunes(string url)
        {
            // The text comes from GetPageStream, so it has that method's 10000 ms timeout, and any
            // exception there propagates.
            return new StreamReader(GetPageStream(url)).ReadToEnd();
        }

        public Stream GetPageStream(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);

            // 2 × 5000 gives 10000 ms to obtain the response, and no read/write timeout is set
            // here.
            request.Timeout = MaxRequestTimeout*2; 

            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }

            return request.GetResponse().GetResponseStream();
        }

        public Stream GetPageContent(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);

            request.Timeout = MaxRequestTimeout;
            request.ReadWriteTimeout = MaxReadWriteTimeout;

            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }

            // The caller receives the open stream and must dispose it.
            return request.GetResponse().GetResponseStream();
        }

        public HttpWebRequest CreateRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);

            // The request timeout is 2 × 5000 = 10000 ms and the read/write timeout is 6 × 5000 =
            // 30000 ms.
            request.Timeout = 2*MaxRequestTimeout;
            request.ReadWriteTimeout = 6*MaxReadWriteTimeout;
                                    
            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }

            // Redirect responses come back to the caller instead of being followed.
            request.AllowAutoRedirect = false;

            return request;
        }

        public static bool IsServerAvailable(string serverName)
        {
            try
            {
                var myPing = new System.Net.NetworkInformation.Ping();
                // A name that cannot be resolved makes Send throw, which the catch turns into
                // false.
                var reply = myPing.Send(serverName);

                return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }
    }
}
