/*
 * Implements the public analytics client. Identify and Track check their input, then Enqueue
 * stamps each action with the product key, session, id, desktop context, a snapshot of the global
 * context and a timestamp before handing it to a flush handler that queues in memory or on disk.
 * The constructor fills every missing collaborator with a default and starts a remote
 * configuration fetch first; the default session manager enqueues a SessionInit whenever it
 * generates a session. The nested InternalImpl is the view given to those collaborators: it
 * exposes configuration, builds host URIs, combines local and remote enable flags, relays success
 * and failure events, and turns engagement JSON into an HTML page plus script commands for the
 * Engagement handler. Dispose tears the collaborators down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaRo.Configuration;
using JalvaRo.Engagements;
using JalvaRo.Flush;
using JalvaRo.Model;
using JalvaRo.Network;
using JalvaRo.Request;
using JalvaRo.Session;
using JalvaRo.Storage;
using JalvaRo.Utilities;
using JalvaRo.ServerLog;

namespace JalvaRo
{
    /// <summary>
    /// Most public members first check Initialized and return early or a neutral value when it is
    /// false, so a half-built client fails quietly rather than throwing.
    /// </summary>
    public class Client : IJalvaRoClient, IDisposable
    {
        /// <summary>
        /// Keeps a back reference to the owning Client and reads its fields on every access. Its
        /// properties therefore follow later changes, and they yield null while the constructor has
        /// not yet assigned the matching field.
        /// </summary>
        class InternalImpl : IClientInternal, IDisposable, IActionStatusReport
        {
            private readonly JsonSerializerSettings JsonSettings;

            private readonly EngagementMonitor Monitor;

            public InternalImpl(Client client)
            {
                Client = client;
                // Same date pattern as APIConstants.JsonSettings. It is used when writing the
                // global context into the engagement script, so DateTime values appear in that
                // pattern.
                JsonSettings = new JsonSerializerSettings
                {
                    DateFormatString = APIConstants.DateTimeFormat
                };
                // One monitor lives for the whole client. EngagementRecieved is called on it just
                // before each handler invocation.
                Monitor = new EngagementMonitor();
            }

            public Config Config => Client.Config;

            public string WriteKey => Client.WriteKey;

            public string SessionId => Client._sessionManager.SessionID;

            public Client Client { get; }

            public string VeltefenID { get; set; }

            public IConfigurationManager RemoteConfig => Client._remoteConfig;

            /// <summary>
            /// Local Config.Enabled wins when false. Otherwise the remote configuration decides,
            /// and the result defaults to true when no remote configuration has been loaded yet.
            /// </summary>
            public bool Enabled
            {
                get
                {
                    if (Client.Config.Enabled)
                    {
                        return RemoteConfig.Configuration?.Client.Enabled ?? true;
                    }

                    return false;
                }
            }

            public EngagementMonitor EngagementMonitor => Monitor;

            /// <summary>
            /// Never returns null. When no context is set it hands out a fresh empty dictionary, so
            /// writes to that instance are not kept.
            /// </summary>
            public IDictionary<string, object> GlobalContext => Client.Context ?? new Dictionary<string, object>();

            /// <summary>
            /// Priority runs Config.Host, then the DataCenter mapping, then the remote proxy. For
            /// example, with no Host and DataCenter EU the result is Host_EU. If the remote
            /// configuration carries a proxy, the proxy is returned instead.
            /// </summary>
            public string GetHost()
            {
                string host = Config?.Host;

                if (string.IsNullOrEmpty(host))
                {
                    host = APIConstants.Host_Default;
                    if (Config != null)
                    {
                        switch (Config?.DataCenter)
                        {
                            case Config.PXHost.US:
                                break;
                            case Config.PXHost.EU:
                                host = APIConstants.Host_EU;
                                break;
                            case Config.PXHost.US2:
                                host = APIConstants.Host_US2;
                                break;
                        }
                    }
                 }

                // Proxy URL takes precedence
                if (!string.IsNullOrEmpty(RemoteConfig.Configuration?.Connection?.Proxy))
                {
                    host = RemoteConfig.Configuration?.Connection?.Proxy;
                }

                return host;
            }

            /// <summary>
            /// Builds the URI from host plus path and sets the port from Config.Port. Query pairs
            /// are joined with &amp; in dictionary enumeration order, each value formatted by
            /// string interpolation with no escaping done here. For example, {a:1, b:"x"} gives
            /// a=1&amp;b=x. A null or empty dictionary leaves the query untouched.
            /// </summary>
            public Uri GetUri(string path, IDictionary<string, object> uriParams)
            {
                var uriBuilder = new UriBuilder(GetHost() + path)
                {
                    Port = Client.Config.Port
                };

                if (uriParams != null && uriParams.Count > 0)
                {
                    bool first = true;
                    string strParam = "";
                    foreach (var queryItem in uriParams)
                    {
                        if (!first)
                        {
                            strParam = $"{strParam}&{queryItem.Key}={queryItem.Value}";
                        }
                        else
                        {
                            strParam = $"{queryItem.Key}={queryItem.Value}";
                            first = false;
                        }
                    }
                    uriBuilder.Query = strParam;
                }

                return uriBuilder.Uri;
            }

            /// <summary>
            /// True when Engagement has any subscriber, including the handler copied from
            /// Config.EngagementsHandler in the constructor.
            /// </summary>
            public bool HasEngagementsHandler()
            {
                return Client.Engagement != null;
            }

            /// <summary>
            /// A null action is still reported, which is how client-level problems surface. Actions
            /// marked internal are hidden. Exceptions thrown by subscribers are swallowed so they
            /// never reach the code that raised the event.
            /// </summary>
            public void RaiseSuccess(BaseAction action)
            {
                // don't propagate internal actions
                if (action == null || !action.IsInternal)
                {
                    try
                    {
                        this.Client.Succeeded?.Invoke(action);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Track passes a null action for its validation failures, so those failures are always
            /// delivered. Subscriber exceptions are swallowed here just as in RaiseSuccess.
            /// </summary>
            public void RaiseFailure(BaseAction action, Exception e)
            {
                // don't propagate internal actions
                if (action == null || !action.IsInternal)
                {
                    try
                    {
                        this.Client.Failed?.Invoke(action, e);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Parses the JSON and forces a centred, zero-offset layout before building resources.
            /// The edits go into the parsed copy that is later embedded in the render command. The
            /// handler's last argument is the original, unedited string.
            /// </summary>
            public void RaiseEngagements(string engagementObject)
            {
                try
                {
                    Logger.Info("Generating engagement resources");
                    var jsonEngagementObject = JObject.Parse(engagementObject);
                    // If "engagement" or "content" is missing, the indexer yields null and the
                    // next access throws. The outer catch logs that and nothing is shown.
                    JToken content = jsonEngagementObject["engagement"]["content"];

                    // When a settings object exists, the position keys are written inside it under
                    // the hPosition/vPosition names, and barOffset and zIndex go there too.
                    // Otherwise horizontalPosition/verticalPosition and the other keys go on
                    // content itself.
                    if (content["settings"] != null)
                    {
                        content = content["settings"];
                        content["hPosition"] = "CENTER";
                        content["vPosition"] = "MIDDLE";
                    }
                    else
                    {
                        content["horizontalPosition"] = "CENTER";
                        content["verticalPosition"] = "MIDDLE";
                    }


                    content["barOffset"] = 0;

                    content["zIndex"] = 0;

                    // BuildHtml gets no commands, so the page holds only the loader and listeners.
                    // The script commands travel to the handler separately. A null page, meaning
                    // no web SDK URL is configured, skips the handler entirely.
                    string html = this.BuildHtml(jsonEngagementObject, null);
                    List<string> scriptCommands = this.BuildScriptCommands(jsonEngagementObject);
                    if (html != null)
                    {
                        try
                        {
                            Logger.Info("Sending engagement for rendering");
                            this.EngagementMonitor.EngagementRecieved();
                            // Arguments are the shared monitor, the page, the script commands, the
                            // bridge name "HostObject" that the page calls as window.HostObject,
                            // and the raw JSON string.
                            this.Client.Engagement?.Invoke(this.EngagementMonitor, html, scriptCommands, "HostObject", engagementObject);
                        }
                        catch (Exception e)
                        {
                            // don't propagate whatever the user could've done here.
                            Logger.Error($"Error when trying to display engagements after generating resources: {e}");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error($"Error when generating resources: {e}");
                }
            }

            /// <summary>
            /// Releases the configuration manager owned by the Client. Client.Dispose calls this as
            /// one of its teardown steps.
            /// </summary>
            public void Dispose()
            {
                RemoteConfig?.Dispose();
            }

            /// <summary>
            /// Order matters. The global context is set first, then the SDK is initialised with
            /// this client's session and id, and the render command comes last so it runs against
            /// that state.
            /// </summary>
            List<string> BuildScriptCommands(Object engagementData)
            {
                // engagement data
                var scriptTags = new List<string>();
                var context = JsonConvert.SerializeObject(GlobalContext, JsonSettings);
                scriptTags.Add("veltefen('set', 'globalContext', " + context + ");");
                //init with external props
                scriptTags.Add("veltefen('initWithExternalState', '" + SessionId + "', '" + VeltefenID + "');");

                if (engagementData != null)
                {
                    // Metadata keys are used as they stand. Fields that are absent are left out
                    // rather than sent as null.
                    var meta = new JObject();
                    AddMetaDataInfo(meta, "ain", Config?.DesktopContext?.AppInfo?.Name);
                    AddMetaDataInfo(meta, "aiv", Config?.DesktopContext?.AppInfo?.Version);
                    AddMetaDataInfo(meta, "ait", Config?.DesktopContext?.AppInfo?.Type.ToString());
                    AddMetaDataInfo(meta, "aif", Config?.DesktopContext?.AppInfo?.Framework);
                    AddMetaDataInfo(meta, "aic", Config?.DesktopContext?.AppInfo?.Configuration);
                    AddMetaDataInfo(meta, "oip", Config?.DesktopContext?.OSInfo?.Platform);
                    AddMetaDataInfo(meta, "oiv", Config?.DesktopContext?.OSInfo?.Version);
                    AddMetaDataInfo(meta, "oisp", Config?.DesktopContext?.OSInfo?.ServicePack);
                    AddMetaDataInfo(meta, "oipc", Config?.DesktopContext?.OSInfo?.Processors);
                    AddMetaDataInfo(meta, "oib", Config?.DesktopContext?.OSInfo?.Bit64);
                    AddMetaDataInfo(meta, "lin", Config?.DesktopContext?.LibraryInfo?.Name);
                    AddMetaDataInfo(meta, "liv", Config?.DesktopContext?.LibraryInfo?.Version);
                    // Interpolating the JObject writes its JSON text, which the script reads as an
                    // object literal.
                    scriptTags.Add($"veltefen('render', 'engagement', {engagementData}, {meta});");
                }

                return scriptTags;
            }

            /// <summary>
            /// These overloads are picked by the argument's static type. Nullable values are
            /// skipped only when null; strings are skipped when null or empty.
            /// </summary>
            private void AddMetaDataInfo(JObject meta, string key, bool? value)
            {
                if (value != null)
                {
                    meta.Add(key, value);
                }
            }

            private void AddMetaDataInfo(JObject meta, string key, int? value)
            {
                if (value != null)
                {
                    meta.Add(key, value);
                }
            }

            private void AddMetaDataInfo(JObject meta, string key, string value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    meta.Add(key, value);
                }
            }

            /// <summary>
            /// Builds a standalone page that loads the web SDK asynchronously and queues calls in
            /// veltefen.q until it loads. Each SDK event is forwarded to the host through
            /// window.HostObject.cefQuery, which the handler must expose under the name
            /// "HostObject".
            /// </summary>
            private string BuildHtml(object engagementObject, List<string> commands)
            {
                // Without a web SDK URL in the remote configuration there is no page.
                // RaiseEngagements then skips rendering.
                var webSDKUrl = RemoteConfig?.Configuration?.Engagement?.WebSdkUrl;

                if (string.IsNullOrEmpty(webSDKUrl))
                {
                    return null;
                }

                var options = string.Empty;
                // An engagement is always passed from RaiseEngagements, so the loader gets the
                // {autoTrack:false} option as its fifth argument in that path.
                if (engagementObject != null)
                {
                    options = ", {autoTrack:false}";
                }

                // The loader queues calls in veltefen.q and injects an async script whose src is
                // the SDK URL plus "?a=" and the write key. Both values are pasted verbatim
                // between double quotes.
                var html = "<html><head><script>" +
                    "(function(n, t, a, e, c){var i = \"veltefen\"; n[i] = n[i] || function(){(n[i].q = n[i].q ||[]).push(arguments)},n[i].p = e;n[i].c = c;var r = t.createElement(\"script\"); r.async = !0,r.src = a + \"?a=\" + e;" +
                    "var c = t.getElementsByTagName(\"script\")[0]; c.parentNode.insertBefore(r, c)})(window, document, \"" + webSDKUrl + "\", \"" + this.WriteKey + "\"" + options + ");" +
                    "\nveltefen('addListener', 'engagementPostRender', (result) => {";

                // Console logging is added only at DEBUG level. The message names sent to the host
                // stay fixed whatever the level: EngagementDrawn, EngagementResize,
                // EngagementLink, EngagementClosed.
                if (this.Config.LogLevel == LogLevel.DEBUG)
                {
                    html += "console.log(\"engagementPostRender\");console.log(result);";
                }

                html += "window.HostObject.cefQuery('EngagementDrawn', JSON.stringify(result));});" +
                    "\nveltefen('addListener', 'engagementResize', (result) => {";

                if (this.Config.LogLevel == LogLevel.DEBUG)
                {
                    html += "console.log(\"engagementResize\");console.log(result);";
                }

                html += "window.HostObject.cefQuery('EngagementResize', JSON.stringify(result));});" +
                    "\nveltefen('addListener', 'engagementLinkClick', (result) => {";

                if (this.Config.LogLevel == LogLevel.DEBUG)
                {
                    html += "console.log(\"engagementLinkClick\");console.log(result);";
                }

                html += "window.HostObject.cefQuery('EngagementLink', JSON.stringify(result));});" +
                    "\nveltefen('addListener', 'engagementClosed', () => {";

                if (this.Config.LogLevel == LogLevel.DEBUG)
                {
                    html += "console.log(\"engagementCompletedClosed\");";
                }

                // Both the engagementClosed listener and the SURVEY_CLOSED event listener send the
                // same EngagementClosed message, so the host handles one close signal.
                html += "window.HostObject.cefQuery('EngagementClosed', null);});" +
                    "\nwindow.veltefen('set', 'eventListener', 'SURVEY_CLOSED',() => {";

                if (this.Config.LogLevel == LogLevel.DEBUG)
                {
                    html += "console.log(\"SURVEY_CLOSED\");";
                }

                html += "window.HostObject.cefQuery('EngagementClosed', null);});\n";

                // Any commands run after every listener is registered, so events they trigger are
                // already forwarded.
                if (commands != null)
                {
                    foreach (var command in commands)
                    {
                        html += command + "\n";
                    }
                }

                // A transparent, margin-free body leaves the page showing only what the SDK
                // renders.
                html += "</script></head><body style = 'background-color: transparent; margin: 0px;'></body></html>";

                return html;
            }
        }

        /// <summary>
        /// Every enqueued action goes through this handler. It is either injected or built over the
        /// memory or disk queue below.
        /// </summary>
        private readonly IFlushHandler _flushHandler;

        /// <summary>
        /// Set only when a durable queue directory is configured. Otherwise it stays null and
        /// Dispose skips it.
        /// </summary>
        private DiskCleanUp _diskCleanUp;

        private readonly string _productKey;

        private readonly Config _config;

        private readonly ISessionManager _sessionManager;
        private readonly IConfigurationManager _remoteConfig;
        private readonly IEngagementManager _engagementManager;

        /// <summary>
        /// JalvaRo client enabled to allow sending any analytic calls. If disabled, calls are no-op, and shall not result in 
        /// any network calls. Default - Config.Enabled
        /// </summary>
        public bool Enabled { get => this.Config.Enabled; set => this.Config.Enabled = value; }

        /// <summary>
        /// JalvaRo client enabled to receive or fetch any engagements for rendering. If disabled, any engagements shall not be 
        /// fetched if published for the session. Default - Config.EngagementsEnabled.
        /// </summary>
        public bool EngagementsEnabled { get => this.Config.EngagementsEnabled; set => this.Config.EngagementsEnabled = value; }


        /// <summary>
        /// Holds the last identified user id. A session reset happens only when this value changes.
        /// </summary>
        internal string IdentifyId { get; set; }

        /// <summary>
        /// Returns an instance of <c>IClientInternal</c>
        /// </summary>
        internal IClientInternal InternalClient { get; }
        /// <summary>
        /// Stays null until the first successful SetContext. RemoveContextForKey sets it back to
        /// null when the last key goes, so Enqueue sends no context.
        /// </summary>
        internal IDictionary<string, object> Context { get; set; }
        /// <summary>
        /// False when the inner constructor caught an exception or the public constructor saw an
        /// empty API key.
        /// </summary>
        public bool Initialized { get; }

        /// <summary>
        /// Invoked on Failure from the request process
        /// </summary>
        public event FailedHandler Failed;

        /// <summary>
        /// Invoked on Success from the request process
        /// </summary>
        public event SucceededHandler Succeeded;

        /// <summary>
        /// Invoked when engagement needs to be displayed
        /// IMP: This requires some work from your app. This needs an ability from your application to host a webbrowser to display the engagements html.
        /// </summary>
        public event EngagementsAvailable Engagement;

        /// <summary>
        /// Uses a default-built Config.
        /// </summary>
        public Client(string apiKey, FailedHandler failureHandler = null) : this(apiKey, new Config.Builder().Build(), failureHandler) { }

        /// <summary>
        /// Passes null for every dependency so the internal constructor builds the defaults. The
        /// empty-key check runs after full construction, so it overrides an Initialized of true and
        /// also calls the failure handler.
        /// </summary>
        public Client(string apiKey, Config config, FailedHandler failureHandler = null) : this(
            apiKey, config,
            null /* DI */,
            null /* DI */,
            null /* DI */,
            null /* DI */,
            null /* DI */,
            null /* IConfigurationManager */,
            null /* IEngagementManager */,
            failureHandler)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                InternalLogger.LogError(InternalLogger.ErrorType.INVALID_REQUIRED_PARAM, "Empty API Key");
                Initialized = false;
                failureHandler?.Invoke(null, new InvalidOperationException("Please supply a valid apiKey to initialize."));
            }
        }

        /// <summary>
        /// Build order matters. The internal view comes first because loggers and managers take it,
        /// then API key and logging, then the remote config fetch, request handler, session,
        /// batching and flush handler. The engagement manager comes last because it needs the flush
        /// handler.
        /// </summary>
        internal Client(
            string apiKey, Config config,
            IRequestHandler requestHandler,
            ISessionManager sessionManager,
            INetworkPerformerFactory networkFactory,
            IBatchFactory batchFactory,
            IFlushHandler flushHandler,
            IConfigurationManager configurationManager,
            IEngagementManager engagementManager,
            FailedHandler failureHandler = null)
        {
            try
            {
                config = config ?? new Config.Builder().Build();
                InternalClient = new InternalImpl(this);

                networkFactory = networkFactory ?? new NetworkFactory();

                _productKey = apiKey;
                _config = config;
                // Copies the API key into the config object as well, so code holding only the
                // Config can read it.
                _config.SetApiKey(this._productKey);
                Logger.SetOutLevel(_config.LogLevel);
                InternalLogger.Init(InternalClient, networkFactory);

                //Remote Configuration
                configurationManager = configurationManager ?? new ConfigurationManager(InternalClient, networkFactory);
                this._remoteConfig = configurationManager;

                //Start once to fetch configuration in case not found in disk
                this._remoteConfig.FetchConfiguration();

                requestHandler = requestHandler ?? new BlockingRequestHandler(InternalClient, config.Timeout);

                // The Generated hook is attached only to the default DesktopSession. An injected
                // session manager gets none.
                if (sessionManager == null)
                {
                    sessionManager = new DesktopSession
                    {
                        TimeSpan = config.SessionTimeout
                    };
                    sessionManager.Generated += (string newSession, string oldSession) =>
                    {
                        if (!this.InternalClient.Enabled)
                        {
                            return;
                        }

                        // Enqueue keeps a non-empty SessionId, so this action carries newSession
                        // rather than whatever the manager reports later.
                        this.Enqueue(new SessionInit(_config.VisitorId, newSession));
                    };
                }

                _sessionManager = sessionManager;
                batchFactory = batchFactory ?? new SimpleBatchFactory(this._productKey);

                // *Optional for unit tests, ignore
                if (flushHandler != null)
                {
                    this._flushHandler = flushHandler;
                }
                else
                {
                    IActionsStore queue;
                    if (_config.DurableQueueDirectoryName != null)
                    {
                        // Encryption defaults to StorageNoEncryption. The same encryption goes to
                        // both the queue and the cleanup task, so they read the same format.
                        IStorageEncryption encryption = _config.DurableQueueEncryption ?? new StorageNoEncryption();

                        // Appending a fresh GUID gives every client instance its own storage path
                        // under the directory, so two clients never share one queue file.
                        queue = new DiskStorage(_config.QueueLimit, Path.Combine(_config.DurableQueueDirectoryName, string.Format("{0}_{1}", "landaro_cache", Guid.NewGuid().ToString())), encryption);

                        _diskCleanUp = new DiskCleanUp(_config.DurableQueueDirectoryName, InternalClient, encryption, batchFactory);
                        _diskCleanUp.StartCleanUp();
                    }
                    else
                    {
                        // The in-memory queue is bounded by QueueLimit like the disk queue, but
                        // its contents do not survive the process.
                        queue = new MemoryStorage(_config.QueueLimit);
                    }

                    _flushHandler = new AsyncIntervalFlushHandler(InternalClient, batchFactory, requestHandler, queue);
                }

                // Engagement handler
                engagementManager = engagementManager ?? new EngagementManager(InternalClient, networkFactory, this._flushHandler);
                this._engagementManager = engagementManager;
                
                if (_config.EngagementsHandler != null)
                {
                    // Subscribed once here. Adding the same handler again through the Engagement
                    // event would call it twice.
                    this.Engagement += _config.EngagementsHandler;
                }

                Initialized = true;

            }
            catch (Exception e)
            {
                Initialized = false;
                Logger.Error("Unable to initialize client " + e.Message);
                InternalLogger.LogError(InternalLogger.ErrorType.GENERAL_ERROR, "Failed to create client: " + e.Message);
                failureHandler?.Invoke(null, e);
            }
        }

        /// <summary>
        /// Returns the API key the client was created with
        /// </summary>
        public string WriteKey => this._productKey;

        /// <summary>
        /// Returns an instance of <c>Config</c> containing clients configuration
        /// </summary>
        public Config Config => this._config;

        /// <summary>
        /// Identify lets you tie a user to their actions and record traits about them.
        /// </summary>
        /// <param name="userId">id</param>
        /// <param name="account">account</param>
        /// <exception cref="InvalidOperationException" >When there is no effective ID</exception>
        public void Identify(string userId, Account account = null)
        {
            this.Identify(new User(userId), account);
        }

        /// <summary>
        /// Identify lets you tie a user to their actions and record traits about them.
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="account">account</param>
        /// <exception cref="InvalidOperationException">When there is no effective ID</exception>
        public void Identify(User user, Account account = null)
        {
            // Checks run in order: enabled, initialized, valid id. The invalid-id exception is
            // thrown inside this try, so the catch below logs it and it does not reach the caller.
            try
            {
                if (!InternalClient.Enabled)
                {
                    Logger.Warn("JalvaRo not enabled, chose Enabled in Config");
                    return;
                }

                if (!Initialized)
                {
                    Logger.Warn("Client not initialized, identify call ignored");
                    return;
                }

                if (user == null || String.IsNullOrEmpty(user.ClientUserId))
                {
                    var exception = new InvalidOperationException("Please supply a valid userId to Identify.");
                    InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.INVALID_REQUIRED_PARAM, exception,
                        new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.identify, "userId"));
                    throw exception;
                }

                // A null account clears any AccountId already set on the user.
                user.AccountId = account?.AccountID;
                // The Identify action is queued before any reset, so it carries the old session.
                // For example, Identify("a") resets and Identify("a") again does not; then
                // Identify("b") resets again.
                this.Enqueue(new Identify(_config.VisitorId, user, account));
                if (String.IsNullOrEmpty(this.IdentifyId) || !this.IdentifyId.Equals(user?.ClientUserId))
                {
                    this.IdentifyId = user.ClientUserId;
                    this._sessionManager.ResetSession();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Identify error: " + e.Message);
                InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, e,
                    new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.identify, null));
            }
        }

        /// <summary>
        /// Tracks actions from your desktop application. Your reports in JalvaRo will be based on the event you send via the track call.
        /// </summary>
        /// <param name="eventName">EventName</param>
        /// <param name="properties">Properties</param>
        /// <exception cref="InvalidOperationException">When there is no event name</exception>
        public void Track(string eventName, IDictionary<string, object> properties = null)
        {
            // Unlike Identify, every rejection here is reported through RaiseFailure. The property
            // overflow case passes the built Track action; the others pass null.
            try
            {
                if (!InternalClient.Enabled)
                {
                    var message = "JalvaRo client not enabled, please Enable in Config";
                    Logger.Warn(message);
                    InternalClient.RaiseFailure(null, new InvalidOperationException(message));
                    return;
                }

                if (!Initialized)
                {
                    var message = "JalvaRo client not initialized, track call ignored";
                    Logger.Warn(message);
                    InternalClient.RaiseFailure(null, new InvalidOperationException(message));
                    return;
                }

                if (String.IsNullOrEmpty(eventName))
                {
                    var exception = new InvalidOperationException("Please supply a valid event to call #Track.");
                    InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.INVALID_REQUIRED_PARAM, exception,
                        new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "eventName"));
                    InternalClient.RaiseFailure(null, exception);
                    return;
                }

                var track = new Track(_config.VisitorId, eventName, properties);
                // The limit is inclusive: with a limit of 10, ten properties pass and eleven are
                // rejected with an OverflowException.
                if (properties != null && properties.Count > _config.CustomEventsPropertiesLimit)
                {
                    var exception = new OverflowException($"Reached maximum limit of {_config.CustomEventsPropertiesLimit} event properties. Please try again, with properties within the limit.");
                    InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, exception,
                        new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "properties"));
                    InternalClient.RaiseFailure(track, exception);
                    return;
                }
                Enqueue(track);
            }
            catch (Exception ex)
            {
                // Wraps the exception so the message that subscribers see is prefixed, with the
                // original kept as the inner exception.
                var errorMsg = "Track Error: " + ex.Message;
                var exception = new Exception(errorMsg, ex);
                Logger.Error(errorMsg);
                InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, exception,
                    new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, null));
                InternalClient.RaiseFailure(null, exception);
            }
        }
    
        /// <summary>
        /// Attaches global contextual information to Events Lets you set various details  like, Program Name, Version, SKU, Release Name, etc.
        /// </summary>
        /// <param name="Key">Key</param>
        /// <param name="Value">Value</param>
        /// <returns>IJalvaRoClient</returns>
        public IJalvaRoClient SetContext(string Key, object Value)
        {
            // Returns null when not initialized. Otherwise it returns this even after a logged
            // failure, so chained calls continue.
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, SetContext call ignored");
                return null;
            }

            try
            {
                if (IsValidContextValue(Value))
                {
                    if (this.Context == null)
                    {
                        this.Context = new Dictionary<string, object>();
                    }
                    // Updating an existing key is always allowed. A new key is added only while
                    // Count is below the limit: with a limit of 3 and three keys set, an update
                    // succeeds but a fourth key is logged and dropped.
                    if (this.Context.ContainsKey(Key))
                    {
                        this.Context[Key] = Value;
                    }
                    else
                    {
                        if (this.Context.Count < _config.GlobalContextValuesLimit)
                        {
                            this.Context.Add(Key, Value);
                        }
                        else
                        {
                            Logger.Error($"Reached Maximum context limit of {_config.GlobalContextValuesLimit}.");
                            var exception = new OverflowException($"Reached Maximum global context limit of {_config.GlobalContextValuesLimit}.");
                            InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, exception,
                                new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "Globla Context" + Key));
                        }
                    }
                }
                else
                {
                    Logger.Error("Invalid object Value. Allowed types for Value are int, double, string, bool and DateTime");
                    // A null Value fails the type check, and GetType then throws. The outer catch
                    // logs that case.
                    var exception = new InvalidDataException("Invalid object Value: " + Value.GetType().Name + ".");
                    InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, exception,
                        new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "Globla Context" + Key));
                }
            }
            catch (Exception e)
            {
                Logger.Error("SetContext Error: " + e.Message);
                InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, e,
                    new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "Globla Context" + Key));
            }
            return this;
        }

        /// <summary>
        /// Returns the value of the specified context 'Key'
        /// </summary>
        /// <param name="Key">Key</param>
        /// <returns>Value</returns>
        public object GetContextForKey(string Key)
        {
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, GetContextForKey call ignored");
                return null;
            }
            try
            {
                // A missing key makes the indexer throw, and the catch returns null. A null
                // Context also returns null.
                return this.Context?[Key];
            }
            catch (Exception e)
            {
                Logger.Error("GetContextForKey Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Removes the specified context key and its value
        /// </summary>
        /// <param name="Key">Key</param>
        /// <returns>bool</returns>
        public bool RemoveContextForKey(string Key)
        {
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, RemoveContextForKey call ignored");
                return false;
            }

            try
            {
                // The flag is null when no context exists, giving false.
                var flag = this.Context?.Remove(Key);
                if (this.Context?.Count == 0)
                {
                    this.Context = null;
                }
                return flag.GetValueOrDefault();
            }
            catch(Exception e)
            {
                Logger.Error(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns list of context keys set globally
        /// </summary>
        /// <returns>ICollection<string></returns>
        public ICollection<string> GetContextKeys()
        {
            // Not guarded by Initialized. It returns the live key collection, or null when no
            // context is set.
            return this.Context?.Keys;
        }
        
        /// <summary>
        /// Accepts strings, bools, DateTime and the primitive numeric types checked in IsNumber.
        /// Other types such as char, enums or nested objects are rejected.
        /// </summary>
        private static bool IsValidContextValue(object value)
        {
            return value is string || value is bool || value is DateTime || IsNumber(value);
        }

        private static bool IsNumber(object value)
        {
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }

        /// <summary>
        /// Forces the client to flush all pending events and attempts to send them to the JalvaRo Integration servers.
        /// </summary>
        public void Flush()
        {
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, Flush call ignored");
                return;
            }
            try
            {
                if (!InternalClient.Enabled) {
                    Logger.Warn("JalvaRo not enabled, chose Enabled in Config");
                    return;
                }
                // Fetches configuration first when none is loaded, then flushes whatever is
                // queued.
                if (_remoteConfig?.Configuration == null)
                {
                    _remoteConfig?.FetchConfiguration();
                }
                _flushHandler?.Flush();
            }
            catch (Exception e)
            {
                Logger.Error($"Flush Error: {e.Message}");
            }
        }


        /// <summary>
        /// Check if the client has any unsent events
        /// </summary>
        /// <returns>bool</returns>
        public bool HasPendingEvents()
        {
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, HasPendingEvents call ignored");
                return false;
            }
            try
            {
                if (!InternalClient.Enabled) {
                    Logger.Warn("JalvaRo not enabled, chose Enabled in Config");
                    return false;
                }
                // Asks the flush handler whether its queue still holds actions. Disabled or
                // uninitialised clients report false.
                return _flushHandler.HasPendingActions();
            }
            catch (Exception e)
            {
                Logger.Error($"HasPendingEvents Error: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Dispose to stop the flush process and dispose to clean up the threads
        /// </summary>
        public void Dispose()
        {
            // The flush handler is stopped first, so no further sending relies on the
            // configuration or engagement managers released after it.
            _flushHandler?.Dispose();
            InternalClient?.Dispose();
            _remoteConfig?.Dispose();
            _engagementManager?.Dispose();

            _diskCleanUp?.Dispose();
        }

        /// <summary>
        /// Stamps every action the same way before queuing. The session id is filled only when the
        /// action has none, which keeps a SessionInit's own id.
        /// </summary>
        private void Enqueue(BaseAction action)
        {
            action.ProductKey = _productKey;
            // don't override session
            if (string.IsNullOrEmpty(action.SessionId))
            {
                action.SessionId = _sessionManager.SessionID;
            }
            action.VeltefenId = InternalClient.VeltefenID;
            action.SetContext(_config.DesktopContext.OSInfo, _config.DesktopContext.AppInfo, _config.DesktopContext.LibraryInfo);
            IDictionary<string, object> context = null;
            if (this.Context != null)
            {
                // A JSON round trip copies the context so later SetContext calls do not change
                // queued actions. Values come back as deserialized types; for example, an int
                // becomes a long.
                context = JsonConvert.DeserializeObject<IDictionary<string, object>>(JsonConvert.SerializeObject(this.Context));
            }
            action.GlobalContext = context;
            // The timestamp records when the action was queued, not when it is sent.
            action.Timestamp = DateTimeExtension.NowInMilliSec();
            _flushHandler.Process(action);
        }

        /// <summary>
        /// Throws only when both the given userId and Config.VisitorId are empty.
        /// </summary>
        protected void EnsureId(string userId)
        {
            if (string.IsNullOrEmpty(userId)
                && string.IsNullOrEmpty(_config.VisitorId))
            {
                throw new InvalidOperationException("Please supply a valid id (either userId or anonymousId.");
            }
        }
    }
}
