/*
 * Tests the client's engagement fetch against a TestServer whose fetch endpoint always returns one
 * engagement. A handler records each delivered monitor, HTML page and command list. The tests
 * check when a flush causes a fetch request, what that request carries and what the handler
 * receives.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using JalvaRo.Engagements;
using Xunit;

namespace JalvaRo.Tests
{
    public class EngagementTests : IDisposable
    {
        private const string Fetch = "/rte/v1/desktop/engagements/fetch";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server and its own
        /// received list.
        /// </summary>
        private readonly TestServer _server = new TestServer { Engagement = "{\"engagement\":{\"content\":{\"id\":\"tour\",\"settings\":{}}}}" };
        private readonly List<(EngagementMonitor monitor, string html, List<string> commands)> _received = new List<(EngagementMonitor, string, List<string>)>();

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// The handler adds under a lock on _received because the tests poll its Count through
        /// WaitFor while deliveries may still arrive.
        /// </summary>
        private Client NewClient(bool engagementsEnabled = true) => _server.NewClient(_server.Builder().SetEngagementsEnabled(engagementsEnabled)
            .SetEngagementsHandler((monitor, html, commands, hostObjectName, json) => { lock (_received) { _received.Add((monitor, html, commands)); } }));

        [Fact]
        public void QuietFlushHandsTheEngagementToTheHandler()
        {
            using var client = NewClient();
            client.SetContext("plan", "R&D");
            client.Track("Due");
            client.Flush();
            // The first flush makes no fetch request. Only the second one does.
            Assert.Empty(_server.Requests(Fetch));
            client.Flush();
            Assert.True(TestServer.WaitFor(() => _received.Count == 1));
            var session = client.InternalClient.SessionId;
            var query = HttpUtility.ParseQueryString(Assert.Single(_server.Requests(Fetch)).Query);
            Assert.Equal(session, query["s"]);
            // The context set above is sent as JSON in gcx, and the ampersand is still intact
            // after the query is decoded.
            Assert.Equal("{\"plan\":\"R&D\"}", query["gcx"]);
            var (_, html, commands) = _received[0];
            Assert.Contains("\"http://sdk.test/web.js\", \"test-key\"", html);
            Assert.Equal("veltefen('set', 'globalContext', {\"plan\":\"R&D\"});", commands[0]);
            // 'veltefen-1' is the id the test server returns from the track/bulk endpoint, and the
            // client passes it on to the page.
            Assert.Equal($"veltefen('initWithExternalState', '{session}', 'veltefen-1');", commands[1]);
            Assert.StartsWith("veltefen('render', 'engagement', {", commands[2]);
        }

        [Fact]
        public void NoFetchWhileAnEngagementIsOnScreen()
        {
            using var client = NewClient();
            client.Flush();
            Assert.True(TestServer.WaitFor(() => _received.Count == 1));
            _received[0].monitor.CefQuery("EngagementDrawn", "{}");
            client.Flush();
            // Absence can't be polled for, so the test waits a fixed time to let any late fetch
            // arrive before counting.
            Thread.Sleep(300);
            Assert.Single(_server.Requests(Fetch));
            _received[0].monitor.CefQuery("EngagementClosed", null);
            client.Flush();
            Assert.True(TestServer.WaitFor(() => _received.Count == 2));
        }

        [Fact]
        public void NoFetchWithEngagementsOff()
        {
            using var client = NewClient(engagementsEnabled: false);
            client.Flush();
            Thread.Sleep(300);
            Assert.Empty(_server.Requests(Fetch));
        }
    }
}
