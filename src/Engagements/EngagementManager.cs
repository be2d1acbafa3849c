/*
 * Fetches in-app engagements from the server and passes any returned payload to the client when a
 * flush finishes with a small backlog. Three fields keep a new fetch from starting while an
 * engagement is on screen. The monitor's event handlers change them, and so does a timer
 * continuation that may run on a pool thread. The request URI carries the client's identity,
 * session and desktop context as query parameters.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using JalvaRo.Configuration;
using JalvaRo.Network;
using JalvaRo.Flush;
using JalvaRo.ServerLog;
using static JalvaRo.ServerLog.InternalLogger;
using Newtonsoft.Json;
using JalvaRo.Model;
using JalvaRo.Utilities;

namespace JalvaRo.Engagements
{
    class EngagementManager : IEngagementManager, IDisposable
    {
        private const string USER_AGENT = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_14_5) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/76.0.3809.100 Safari/537.36";
        private const int SECONDS_TO_DISPLAY = 5;

        internal readonly IClientInternal _client;
        internal readonly INetworkPerformer _networkPerformer;
        /// <summary>
        /// True from the moment an engagement is received until it is closed, or until the display
        /// timer finds it was never rendered. While it is true, CheckForEngagements fetches
        /// nothing.
        /// </summary>
        private Boolean _engagementShown;
        private Boolean _engagementRendered;
        /// <summary>
        /// Counts received engagements so each display timer can tell whether a newer one has
        /// arrived.
        /// </summary>
        private int _engagementsReceived;

        internal EngagementManager(IClientInternal client, INetworkPerformerFactory networkFactory, IFlushHandler flushHandler = null)
        {
            _client = client;
            var factory = networkFactory ?? new NetworkFactory();
            // A null factory falls back to NetworkFactory. The performer uses the client's
            // configured timeout and the fixed browser user agent above.
            _networkPerformer = factory?.GetNetworkPerformer(timeoutInMillis: _client.Config.Timeout, userAgent: USER_AGENT);

            if (flushHandler != null)
            {
                flushHandler.DidFinishFlushEvents += (s, eventArgs) =>
                {
                    // Only flushes reporting 0 or 1 events trigger a fetch, and that count is
                    // checked again against the remote backlog threshold.
                    if (eventArgs.EventsCount < 2)
                    {
                        CheckForEngagements(eventArgs.EventsCount);
                    }
                };
            }

            // Blocks further fetches and resets the rendered flag before the display timer starts,
            // so the timer judges only this engagement.
            _client.EngagementMonitor.OnEngagementRecieved += () =>
            {
                _engagementShown = true;
                _engagementRendered = false;
                StartDisplayTimer();
            };

            _client.EngagementMonitor.OnEngagementShown += () =>
            {
                _engagementRendered = true;
            };

            _client.EngagementMonitor.OnEngagementClosed += () =>
            {
                _engagementShown = false;
            };
        }

        private void StartDisplayTimer()
        {
            // After SECONDS_TO_DISPLAY (5 s), an engagement that was never rendered stops blocking
            // later fetches, unless a newer engagement has arrived meanwhile.
            var received = ++_engagementsReceived;
            // Example: engagement one sets the counter to 1, and engagement two arrives 3 s later
            // and sets it to 2. At 5 s the first continuation sees 1 != 2 and leaves the flag to
            // the second timer.
            Task.Delay(TimeSpan.FromSeconds(SECONDS_TO_DISPLAY)).ContinueWith((t) =>
            {
                if (_engagementRendered == false && received == _engagementsReceived)
                {
                    _engagementShown = false;
                }
            });
        }

        /// <summary>
        /// Because this is async void, callers cannot await it and every exception must be caught
        /// here. Code up to the first await, including the sleep, runs on the caller's thread.
        /// </summary>
        public async void CheckForEngagements(int size)
        {
            try
            {
                if (_client != null && _client.Config.Enabled && _client.Config.EngagementsEnabled && _client.HasEngagementsHandler())
                {
                    // A missing remote engagement section counts as disabled, and a missing
                    // threshold falls back to EngagementConfig.BacklogThresholdDefault. A size
                    // equal to the threshold still fetches.
                    if (_client?.RemoteConfig?.Configuration?.Engagement?.Enabled == true && size <= (_client?.RemoteConfig?.Configuration?.Engagement?.BacklogThreshold ?? EngagementConfig.BacklogThresholdDefault) && _engagementShown == false)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(_client?.RemoteConfig?.Configuration?.Engagement?.SleepMilliSec ?? EngagementConfig.SleepDefault));
                        Logger.Debug("Requesting for engagements");
                        INetworkResponse networkResponse = await _networkPerformer?.PerformRequest(method: HTTPMethod.GET, uri: GetUri());
                        // Only status 200 hands the response body to the client, and 400 or above
                        // is logged as a network error. Any other status, such as 204 or a
                        // redirect, is dropped silently.
                        if (networkResponse.StatusCode == 200)
                        {
                            Logger.Debug("There are engagements for display");
                            _client?.RaiseEngagements(networkResponse.Response);
                        }
                        else if (networkResponse.StatusCode >= 400)
                        {
                            Logger.Debug(String.Format("HTTP status for fetching engagements: {0}", networkResponse.StatusCode));
                            InternalLogger.LogError(errorType: InternalLogger.ErrorType.NETWORK_ERROR,
                                message: String.Format("Network HTTP Status Code {0} - fetching engagement: {1}", networkResponse.StatusCode, networkResponse.Uri));
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Only the exception message is logged, and the failure does not reach the caller.
                Logger.Error("Check engagements failed Error: " + e.Message);
            }
        }

        private Uri GetUri()
        {
            UriBuilder uri = new UriBuilder(_client.GetHost() + APIConstants.API_Uri_Fetch_Engagements)
            {
                Port = _client.Config.Port
            };

            IDictionary<string, object> globalContext = _client.GlobalContext;
            string gcx = null;
            // An empty global context leaves gcx null, which AddQueryParam drops from the query.
            if (globalContext.Any())
            {
                gcx = JsonConvert.SerializeObject(globalContext, APIConstants.JsonSettings);
            }

            // The first six parameters are always emitted, with an empty value when the source is
            // null; the rest are omitted when null or empty. oip and oiv repeat pl and pv, and liv
            // repeats sdk.
            string query = "ai=" + WebUtility.UrlEncode(_client.VeltefenID)
                       + "&s=" + WebUtility.UrlEncode(_client.SessionId)
                       + "&p=" + WebUtility.UrlEncode(_client.WriteKey)
                       + "&pl=" + WebUtility.UrlEncode(_client.Config?.DesktopContext?.OSInfo?.Platform)
                       + "&pv=" + WebUtility.UrlEncode(_client.Config?.DesktopContext?.OSInfo?.Version)
                       + "&sdk=" + WebUtility.UrlEncode(_client.Config?.DesktopContext?.LibraryInfo?.Version)
                       + AddQueryParam(key: "ain", value: _client.Config?.DesktopContext?.AppInfo?.Name)
                       + AddQueryParam(key: "aiv", value: _client.Config?.DesktopContext?.AppInfo?.Version)
                       + AddQueryParam(key: "ait", value: _client.Config?.DesktopContext?.AppInfo?.Type.ToString())
                       + AddQueryParam(key: "aif", value: _client.Config?.DesktopContext?.AppInfo?.Framework)
                       + AddQueryParam(key: "aic", value: _client.Config?.DesktopContext?.AppInfo?.Configuration)
                       + AddQueryParam(key: "oip", value: _client.Config?.DesktopContext?.OSInfo?.Platform)
                       + AddQueryParam(key: "oiv", value: _client.Config?.DesktopContext?.OSInfo?.Version)
                       + AddQueryParam(key: "oisp", value: _client.Config?.DesktopContext?.OSInfo?.ServicePack)
                       + AddQueryParam(key: "oipc", value: _client.Config?.DesktopContext?.OSInfo?.Processors)
                       + AddQueryParam(key: "oib", value: _client.Config?.DesktopContext?.OSInfo?.Bit64)
                       + AddQueryParam(key: "lin", value: _client.Config?.DesktopContext?.LibraryInfo?.Name)
                       + AddQueryParam(key: "liv", value: _client.Config?.DesktopContext?.LibraryInfo?.Version)
                       + AddQueryParam(key: "gcx", value: gcx);
            // The query string starts without a question mark because UriBuilder adds it.
            uri.Query = query;

            return uri.Uri;
        }

        /// <summary>
        /// Releases only the network performer; the handlers attached in the constructor stay
        /// subscribed.
        /// </summary>
        public void Dispose()
        {
            _networkPerformer?.Dispose();
        }

        /// <summary>
        /// A null flag drops the parameter. Otherwise the value is written unencoded, so true
        /// appears as "&amp;key=True".
        /// </summary>
        private string AddQueryParam(string key, bool? value)
        {
            if (value.HasValue)
            {
                return string.Format("&{0}={1}", key, value);
            }
            return string.Empty;
        }

        /// <summary>
        /// A null number drops the parameter, and a value such as 4 becomes "&amp;key=4".
        /// </summary>
        private string AddQueryParam(string key, int? value)
        {
            if (value.HasValue)
            {
                return string.Format("&{0}={1}", key, value);
            }
            return string.Empty;
        }

        /// <summary>
        /// A null or empty string drops the parameter entirely; any other value is URL-encoded.
        /// </summary>
        private string AddQueryParam(string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return "&" + key + "=" + WebUtility.UrlEncode(value);
            }
            return string.Empty;
        }
    }
}
