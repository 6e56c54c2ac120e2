/*
 * Tests WebBrowser's page, stream, redirect, proxy and server-check behaviour against throwaway
 * loopback servers. Each call to Serve opens a one-shot listener on an OS-chosen port, answers a
 * single request on a background task and hands back its URL. The handler records the request line
 * in requestLine, so the proxy test can see what the proxy received.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SolraVio.Tests
{
    public class WebBrowserTests
    {
        private readonly WebBrowser browser = WebBrowser.Instance();
        /// <summary>
        /// Written by the server task before it replies, so it is already set once the request
        /// returns.
        /// </summary>
        private string requestLine;

        // Answers one request on 127.0.0.1 with the given status line and body, then stops listening.
        private string Serve(string status, string body)
        {
            // Port 0 lets the OS pick a free port, so tests can run side by side.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    // Stopping right after the accept frees the port, so a second request to the
                    // same URL finds no listener.
                    listener.Stop();
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    requestLine = reader.ReadLine();
                    // Headers are read up to the blank line before replying, so the client is done
                    // sending when the answer arrives.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    // The status string is sent as-is, so a caller can add header lines after it,
                    // as the redirect test does with Location. Content-Length counts characters,
                    // which equals bytes for this ASCII body.
                    var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(bytes, 0, bytes.Length);
                }
            });
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        }

        [Fact]
        public void GetPageGivesTheBodyOrEmptyOnFailure()
        {
            Assert.Equal("hello", browser.GetPage(Serve("200 OK", "hello")));
            var url = Serve("404 Not Found", "gone");
            Assert.Equal("", browser.GetPage(url));
            Assert.Equal("", browser.GetPage(url));   // nothing listens there now
        }

        [Fact]
        public void GetPageITunesGivesTheBodyAndLetsTheFailureThrough()
        {
            Assert.Equal("hello", browser.GetPageITunes(Serve("200 OK", "hello")));
            Assert.Throws<WebException>(() => browser.GetPageITunes(Serve("404 Not Found", "gone")));
        }

        [Fact]
        public void GetPageStreamAndGetPageContentReadToTheBody()
        {
            Assert.Equal("one", new StreamReader(browser.GetPageStream(Serve("200 OK", "one"))).ReadToEnd());
            Assert.Equal("two", new StreamReader(browser.GetPageContent(Serve("200 OK", "two"))).ReadToEnd());
        }

        [Fact]
        public void CreateRequestDoesNotFollowRedirects()
        {
            // The server returns 302 Found with a Location header, so the request does not follow
            // the redirect.
            var request = browser.CreateRequest(Serve("302 Found\r\nLocation: /next", ""));
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("/next", response.Headers["Location"]);
            }
        }

        [Fact]
        public void GetPageGoesThroughTheProxy()
        {
            browser.Proxy = new WebProxy(Serve("200 OK", "proxied"));
            try
            {
                Assert.Equal("proxied", browser.GetPage("http://media.example/track"));
                // Going through a proxy, the request line carries the full absolute URL rather
                // than only the path.
                Assert.Equal("GET http://media.example/track HTTP/1.1", requestLine);
            }
            finally
            {
                // Cleared in finally so a failed assertion does not leave the proxy set on the
                // browser.
                browser.Proxy = null;
            }
        }

        [Fact]
        public void IsServerAvailableTellsWhetherAServerAnswers()
        {
            Assert.True(WebBrowser.IsServerAvailable("localhost"));
            // The .invalid top-level domain never resolves, so this host cannot answer.
            Assert.False(WebBrowser.IsServerAvailable("nohost.invalid"));
            Assert.False(WebBrowser.IsServerAvailable(""));
        }
    }
}
