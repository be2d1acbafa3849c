/*
 * Drives Client end to end against a TestServer that records every request, with a fresh server
 * per test instance that is disposed afterwards. Most tests act, call Flush to send the queue, and
 * then read the recorded messages by type. Others first swap the server's remote config or status
 * code, or wait on the interval flush with TestServer.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalvaRo.Configuration;
using JalvaRo.Exceptions;
using JalvaRo.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalvaRo.Tests
{
    public class ClientTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public void Dispose() => _server.Dispose();

        private static string EventName(JObject message) => (string)message["payload"]["customEventName"];

        [Fact]
        public void ValidKeyInitializesAndFetchesTheRemoteConfiguration()
        {
            using var client = _server.NewClient();
            Assert.True(client.Initialized);
            // The key reaches the service as the apiKey query parameter of the config request.
            Assert.Contains("apiKey=test-key", _server.Requests("/rte/v1/desktop/config")[0].Query);
        }

        [Fact]
        public void EmptyKeyLeavesTheClientUninitialized()
        {
            Exception error = null;
            // An empty key does not throw: the error goes to the failure callback, and later Track
            // and Flush calls send nothing.
            using var client = new Client("", _server.Builder().Build(), (action, e) => error = e);
            client.Track("Ignored");
            client.Flush();
            Assert.False(client.Initialized);
            Assert.IsType<InvalidOperationException>(error);
            Assert.Empty(_server.Messages());
        }

        [Fact]
        public void IdentifySendsTheUserAndAccount()
        {
            using var client = _server.NewClient();
            client.Identify(new User("user-1") { Email = "ada@example.com" }, new Account("account-1") { Name = "Acme" });
            // Identify with an empty id must send nothing, as only one identify message is
            // expected.
            client.Identify("");
            client.Flush();
            var identify = Assert.Single(_server.Messages("identify"));
            Assert.Equal("test-key", (string)identify["apiKey"]);
            // The user id travels as ide, and the account id is copied into the user as accountId.
            Assert.Equal("user-1", (string)identify["payload"]["user"]["ide"]);
            Assert.Equal("account-1", (string)identify["payload"]["user"]["accountId"]);
            Assert.Equal("Acme", (string)identify["payload"]["account"]["name"]);
        }

        [Fact]
        public void TrackSendsACustomMessageWithItsProperties()
        {
            using var client = _server.NewClient();
            client.Track("Saved", new Dictionary<string, object> { { "size", 3 } });
            client.Flush();
            var track = Assert.Single(_server.Messages("custom"));
            Assert.Equal("Saved", EventName(track));
            Assert.Equal(3, (int)track["payload"]["customEventProperties"]["size"]);
            // osInfo is attached to custom messages.
            Assert.NotNull(track["osInfo"]);
        }

        [Fact]
        public void TrackRefusesAnEmptyNameAndTooManyProperties()
        {
            // With a limit of one property, Big fails with an OverflowException naming its action,
            // the empty name fails with a null action, and only Fits is sent.
            using var client = _server.NewClient(_server.Builder().SetCustomEventsPropertiesLimit(1));
            var failures = new List<(BaseAction action, Exception e)>();
            client.Failed += (action, e) => failures.Add((action, e));
            client.Track("");
            client.Track("Big", new Dictionary<string, object> { { "a", 1 }, { "b", 2 } });
            client.Track("Fits", new Dictionary<string, object> { { "a", 1 } });
            client.Flush();
            Assert.Equal(new[] { "Fits" }, _server.Messages("custom").Select(EventName));
            Assert.Contains(failures, f => f.action == null && f.e is InvalidOperationException);
            Assert.Contains(failures, f => f.e is OverflowException && ((Track)f.action).EventName == "Big");
        }

        [Fact]
        public void GlobalContextRidesOnLaterEvents()
        {
            using var client = _server.NewClient();
            client.SetContext("plan", "pro").SetContext("seats", 5);
            // The context is captured when Track is called, so First keeps plan even though plan
            // is removed before sending.
            client.Track("First");
            client.RemoveContextForKey("plan");
            client.Track("Second");
            client.Flush();
            var tracks = _server.Messages("custom");
            Assert.Equal("pro", (string)tracks[0]["payload"]["globalContext"]["plan"]);
            Assert.Null(tracks[1]["payload"]["globalContext"]["plan"]);
            Assert.Equal(5, (int)tracks[1]["payload"]["globalContext"]["seats"]);
            Assert.Equal(5, client.GetContextForKey("seats"));
            Assert.Null(client.GetContextForKey("plan"));
            Assert.Equal(new[] { "seats" }, client.GetContextKeys());
            // Assigning a SortedDictionary to GlobalContext keeps its entries readable by key.
            Assert.Equal("pro", new Track(null, "Sorted") { GlobalContext = new SortedDictionary<string, object> { { "plan", "pro" } } }.GlobalContext["plan"]);
        }

        [Fact]
        public void GlobalContextKeepsItsLimitAndAllowedTypes()
        {
            using var client = _server.NewClient(_server.Builder().SetGlobalContextValuesLimit(2));
            client.SetContext("a", 1).SetContext("b", DateTime.UtcNow).SetContext("c", true);
            // With limit 2, c is refused as a third key and a may be replaced by a double. The
            // char 'x', a plain object and null all leave b's DateTime in place.
            client.SetContext("a", 2.5).SetContext("b", 'x').SetContext("b", new object()).SetContext("b", null);
            Assert.Equal(new[] { "a", "b" }, client.GetContextKeys());
            Assert.Equal(2.5, client.GetContextForKey("a"));
            Assert.IsType<DateTime>(client.GetContextForKey("b"));
        }

        [Fact]
        public void FlushSendsQueuedEventsAndEndsPending()
        {
            using var client = _server.NewClient();
            client.Track("Saved");
            // The event counts as pending from Track until Flush has sent it.
            Assert.True(client.HasPendingEvents());
            client.Flush();
            Assert.False(client.HasPendingEvents());
            Assert.Single(_server.Messages("custom"));
        }

        [Fact]
        public void IntervalFlushSendsWithoutAFlushCall()
        {
            using var client = _server.NewClient();
            client.Track("Saved");
            // There is no Flush call, so only the interval timer can send within the 8 s wait.
            Assert.True(TestServer.WaitFor(() => _server.Messages("custom").Count == 1, 8000));
        }

        [Fact]
        public void LargeQueuesAreCutIntoBatchesBySize()
        {
            using var client = _server.NewClient();
            for (var i = 0; i < 3; i++)
            {
                // Three messages of about 200,000 chars each must go in two requests, so the batch
                // size limit takes two of them but not three.
                client.Track("Big", new Dictionary<string, object> { { "text", new string('x', 200_000) } });
            }
            client.Flush();
            Assert.Equal(3, _server.Messages("custom").Count);
            Assert.Equal(2, _server.Requests("/rte/v1/desktop/track/bulk").Count);
        }

        [Fact]
        public void DisabledClientSendsNothingUntilEnabled()
        {
            using var client = _server.NewClient();
            client.Enabled = false;
            client.Identify("user-1");
            client.Track("Ignored");
            client.Flush();
            // Actions made while disabled are dropped, not held: after enabling, only Sent
            // arrives.
            Assert.Empty(_server.Messages());
            client.Enabled = true;
            client.Track("Sent");
            client.Flush();
            Assert.Equal(new[] { "Sent" }, _server.Messages("custom").Select(EventName));
        }

        [Fact]
        public void RemoteSwitchOffDisablesTheClient()
        {
            // This is set before the client is made, so the client's config fetch sees the
            // switch-off.
            _server.RemoteConfig = "{\"client\":{\"enabled\":false}}";
            using var client = _server.NewClient();
            client.Track("Ignored");
            client.Flush();
            Assert.False(client.HasPendingEvents());
            Assert.Empty(_server.Messages());
        }

        [Fact]
        public void SessionsEndAfterTheTimeoutOrForANewUser()
        {
            // Expected trace: the two identify calls fall in the first two sessions and First
            // shares the second. The 1.5 s sleep passes the 1 s timeout, so Second opens a third.
            using var client = _server.NewClient(_server.Builder().SetSessionTimeout(TimeSpan.FromSeconds(1)));
            client.Identify("user-1");
            client.Identify("user-1");
            client.Track("First");
            Thread.Sleep(1500);
            client.Track("Second");
            client.Flush();
            var sessions = _server.Messages("sessionInitialized").Select(m => (string)m["sessionId"]).ToList();
            var identifies = _server.Messages("identify");
            var tracks = _server.Messages("custom");
            Assert.Equal(3, sessions.Count);
            Assert.Equal(sessions[0], (string)identifies[0]["sessionId"]);
            Assert.Equal(sessions[1], (string)identifies[1]["sessionId"]);
            Assert.Equal(sessions[1], (string)tracks[0]["sessionId"]);
            Assert.Equal(sessions[2], (string)tracks[1]["sessionId"]);
        }

        [Fact]
        public void SucceededIsRaisedForCustomerActionsOnly()
        {
            using var client = _server.NewClient();
            var succeeded = new List<BaseAction>();
            client.Succeeded += succeeded.Add;
            client.Identify("user-1");
            client.Track("Saved");
            client.Flush();
            // Succeeded fires for identify and custom only, not for the two sessionInitialized
            // messages that are also sent.
            Assert.Equal(new[] { "identify", "custom" }, succeeded.Select(a => a.Type));
            Assert.Equal(2, _server.Messages("sessionInitialized").Count);
            Assert.Equal("veltefen-1", client.InternalClient.VeltefenID);
        }

        [Fact]
        public void RefusedBatchFailsAndIsDropped()
        {
            using var client = _server.NewClient();
            var failures = new List<(BaseAction action, Exception e)>();
            client.Failed += (action, e) => failures.Add((action, e));
            // A 400 from the bulk endpoint fails the action with code "400" and drops the batch,
            // so nothing stays pending.
            _server.TrackStatus = 400;
            client.Track("Saved");
            client.Flush();
            var failure = Assert.Single(failures);
            Assert.Equal("400", Assert.IsType<APIException>(failure.e).Code);
            Assert.False(client.HasPendingEvents());
        }

        [Fact]
        public void UnansweredBatchFailsAndStaysQueued()
        {
            // A disposed server leaves a port with nothing listening. The connection failure is
            // reported as code "0", and the event stays queued.
            var closed = new TestServer();
            closed.Dispose();
            using var client = new Client("test-key", new Config.Builder().SetHost("http://localhost").SetPort(closed.Port).Build());
            var failures = new List<Exception>();
            client.Failed += (action, e) => failures.Add(e);
            client.Track("Saved");
            client.Flush();
            Assert.Equal("0", Assert.IsType<APIException>(Assert.Single(failures)).Code);
            Assert.True(client.HasPendingEvents());
        }

        [Fact]
        public void HostComesFromTheProxyThenConfigThenDataCenter()
        {
            var remote = new FixedConfiguration();
            // The fixed manager lets the test swap the remote configuration; port 8443 appears in
            // every URI built.
            Client Make(Config.Builder builder) => new Client("test-key", builder.SetPort(8443).Build(), null, null, null, null, null, remote, null);

            // Precedence shown: the default host, then the chosen data center, then SetHost over
            // the data center, then the remote proxy over SetHost. Parameters become the query
            // string.
            Assert.Equal(APIConstants.Host_Default, Make(new Config.Builder()).InternalClient.GetHost());
            Assert.Equal(APIConstants.Host_EU, Make(new Config.Builder().SetDataCenter(Config.PXHost.EU)).InternalClient.GetHost());
            Assert.Equal(APIConstants.Host_US2, Make(new Config.Builder().SetDataCenter(Config.PXHost.US2)).InternalClient.GetHost());
            var client = Make(new Config.Builder().SetDataCenter(Config.PXHost.EU).SetHost("http://own.test"));
            Assert.Equal("http://own.test:8443/rte/v1/desktop/config?a=1", client.InternalClient.GetUri("/rte/v1/desktop/config", new Dictionary<string, object> { { "a", 1 } }).ToString());
            remote.Configuration = new RemoteConfiguration { Connection = new ConnectionConfig { Proxy = "http://proxy.test" } };
            Assert.Equal("http://proxy.test:8443/rte/v1/desktop/track/bulk", client.InternalClient.GetUri("/rte/v1/desktop/track/bulk", null).ToString());
        }

        [Fact]
        public void SdkErrorsAreReportedToTheService()
        {
            using var client = _server.NewClient();
            // An empty event name is reported to the activity endpoint as INVALID_REQUIRED_PARAM
            // on eventName. The refused batch goes to the log endpoint with NETWORK_ERROR in its
            // message. Reports may arrive after Flush returns, hence WaitFor.
            client.Track("");
            _server.TrackStatus = 400;
            client.Track("Saved");
            client.Flush();
            Assert.True(TestServer.WaitFor(() => _server.Requests("/rte/v1/activity/error").Count > 0 && _server.Requests("/rte/v1/error/log").Count > 0));
            var reports = _server.Requests("/rte/v1/activity/error").Select(r => JObject.Parse(r.Body));
            Assert.Contains(reports, r => (string)r["errorType"] == "INVALID_REQUIRED_PARAM" && (string)r["analyticsErrorData"]["parameter"] == "eventName");
            Assert.DoesNotContain(reports, r => (string)r["analyticsErrorData"]?["actionType"] == "identify");
            Assert.Contains("NETWORK_ERROR", (string)JObject.Parse(_server.Requests("/rte/v1/error/log")[0].Body)["message"]);
        }

        [Fact]
        public void DisposeStopsTheIntervalFlush()
        {
            // No using: the client is disposed by hand with Saved still queued. After 6 s nothing
            // has arrived, so Dispose neither sends the queue nor leaves the interval timer
            // running.
            var client = _server.NewClient();
            client.Track("Saved");
            client.Dispose();
            Thread.Sleep(6000);
            Assert.Empty(_server.Messages());
        }

        /// <summary>
        /// Stands in for remote configuration: fetching does nothing, and the test sets
        /// Configuration directly.
        /// </summary>
        private class FixedConfiguration : IConfigurationManager
        {
            public RemoteConfiguration Configuration { get; set; }

            public void FetchConfiguration() { }

            public void Dispose() { }
        }
    }
}
