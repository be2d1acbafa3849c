/*
 * Runs a loopback HTTP server for the client tests. A background thread accepts each request,
 * records its method, path, query and body, and answers with a status and body chosen by path from
 * properties the tests can set. Tests read the recorded requests back by path, or as parsed
 * bulk-track messages, and use WaitFor to poll for work the client does asynchronously. NewClient
 * returns only after the client's remote configuration has arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalvaRo;
using JalvaRo.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaRo.Tests
{
    /// <summary>
    /// A loopback HTTP server that records what the client sends and answers as the tests set.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public record Request(string Method, string Path, string Query, string Body);

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Request> _requests = new List<Request>();

        public int Port { get; } = FreePort();
        /// <summary>
        /// The default remote configuration enables engagements, points the web SDK at a test URL
        /// and sets sleepMilliSec to 0.
        /// </summary>
        public string RemoteConfig { get; set; } = "{\"engagement\":{\"enabled\":true,\"webSdkUrl\":\"http://sdk.test/web.js\",\"sleepMilliSec\":0}}";
        public int TrackStatus { get; set; } = 200;
        /// <summary>
        /// When this is null, the fetch endpoint answers 204 with no body.
        /// </summary>
        public string Engagement { get; set; }

        public TestServer()
        {
            _listener.Prefixes.Add($"http://localhost:{Port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public List<Request> Requests(string path)
        {
            // The matches are copied under the lock, so callers can enumerate them while the
            // server thread keeps adding.
            lock (_requests) { return _requests.Where(r => r.Path == path).ToList(); }
        }

        /// <summary>
        /// Every message of every batch received, in order.
        /// </summary>
        public List<JObject> Messages() =>
            Requests("/rte/v1/desktop/track/bulk").SelectMany(r => JObject.Parse(r.Body)["messages"]).Cast<JObject>().ToList();

        public List<JObject> Messages(string type) => Messages().Where(m => (string)m["type"] == type).ToList();

        public Config.Builder Builder() => new Config.Builder().SetHost("http://localhost").SetPort(Port);

        /// <summary>
        /// A client on this server whose remote configuration has arrived.
        /// </summary>
        public Client NewClient(Config.Builder builder = null)
        {
            var client = new Client("test-key", (builder ?? Builder()).Build());
            // Fails the test if the configuration hasn't arrived within WaitFor's default of five
            // seconds.
            Assert.True(WaitFor(() => client.InternalClient.RemoteConfig.Configuration != null));
            return client;
        }

        public static bool WaitFor(Func<bool> condition, int millis = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(millis);
            while (!condition())
            {
                // Returns false instead of throwing, so callers assert on the result. The
                // condition is checked again every 20 ms.
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                // GetContext throws once Dispose closes the listener. The empty catch swallows
                // that and any error in Answer, and IsListening then ends the loop.
                try { Answer(_listener.GetContext()); } catch { }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = new Request(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Url.Query,
                new StreamReader(context.Request.InputStream).ReadToEnd());
            // The request is recorded before the response is written. A client that has seen the
            // response will therefore find its request in Requests.
            lock (_requests) { _requests.Add(request); }
            var (status, body) = request.Path switch
            {
                "/rte/v1/desktop/config" => (200, RemoteConfig),
                "/rte/v1/desktop/track/bulk" => (TrackStatus, "{\"veltefenId\":\"veltefen-1\"}"),
                "/rte/v1/desktop/engagements/fetch" => Engagement == null ? (204, null) : (200, Engagement),
                _ => (200, "{}")
            };
            context.Response.StatusCode = status;
            if (body != null)
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS choose a free port. The socket is then stopped so that
            // HttpListener can bind that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
