/*
 * Holds a client's settings. A Builder fills a single Config instance through chained setters that
 * each return the builder, and Build hands out that same instance. Most properties have private
 * setters, so after Build only Enabled and EngagementsEnabled can be changed from outside, and the
 * API key is set internally through SetApiKey. Other parts read these values: the timeout goes to
 * the network performers of the configuration fetch, the error reports and the disk clean-up, and
 * the queue limit goes to the disk storage.
 */
using System;
using JalvaRo.Engagements;
using JalvaRo.Storage;
using JalvaRo.Utilities;

namespace JalvaRo.Configuration
{
    /// <summary>
    /// Settings of a client, made with <c>Config.Builder</c>.
    /// </summary>
    public class Config
    {
        public enum PXHost
        {
            US,
            EU,
            US2
        }

        public bool Enabled { get; set; } = true;

        public bool EngagementsEnabled { get; set; } = true;

        /// <summary>
        /// Scheme and host of the service, without a trailing slash, such as "http://localhost";
        /// when empty, the host of <c>DataCenter</c> is used.
        /// </summary>
        public string Host { get; private set; }

        /// <summary>
        /// Defaults to 443 and is changed only through SetPort.
        /// </summary>
        public int Port { get; private set; } = 443;

        public PXHost DataCenter { get; private set; } = PXHost.US;

        public LogLevel LogLevel { get; private set; } = LogLevel.WARN;

        /// <summary>
        /// Network timeout in milliseconds.
        /// </summary>
        public int Timeout { get; private set; } = 10000;

        /// <summary>
        /// Defaults to thirty minutes, the same span that DesktopSession starts with.
        /// </summary>
        public TimeSpan SessionTimeout { get; private set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// When set, events are kept in a cache file in this directory until they are sent.
        /// </summary>
        public string DurableQueueDirectoryName { get; private set; }

        public IStorageEncryption DurableQueueEncryption { get; private set; }

        /// <summary>
        /// DiskCleanUp passes this limit to each DiskStorage it opens over an old cache file.
        /// </summary>
        public int QueueLimit { get; private set; } = 10000;

        public EngagementsAvailable EngagementsHandler { get; private set; }

        public string VisitorId { get; private set; }

        public int CustomEventsPropertiesLimit { get; private set; } = 100;

        public int GlobalContextValuesLimit { get; private set; } = 50;

        /// <summary>
        /// The default context has no AppInfo. SetAppInfo replaces it with a new DesktopContext,
        /// which reads the machine and library details again.
        /// </summary>
        public DesktopContext DesktopContext { get; private set; } = new DesktopContext(null);

        /// <summary>
        /// InternalLogger puts this key in every error report, and ConfigurationManager sends it as
        /// the product key when it fetches the configuration.
        /// </summary>
        internal string ApiKey { get; private set; }

        internal void SetApiKey(string apiKey)
        {
            ApiKey = apiKey;
        }

        public class Builder
        {
            /// <summary>
            /// Every setter writes into this one object. Build returns it without copying, so a
            /// setter called after Build also changes the Config already handed out.
            /// </summary>
            private readonly Config _config = new Config();

            public Builder SetEnabled(bool enabled) { _config.Enabled = enabled; return this; }

            public Builder SetEngagementsEnabled(bool enabled) { _config.EngagementsEnabled = enabled; return this; }

            public Builder SetHost(string host) { _config.Host = host; return this; }

            public Builder SetPort(int port) { _config.Port = port; return this; }

            public Builder SetDataCenter(PXHost dataCenter) { _config.DataCenter = dataCenter; return this; }

            public Builder SetLogLevel(LogLevel logLevel) { _config.LogLevel = logLevel; return this; }

            public Builder SetTimeout(int timeoutInMillis) { _config.Timeout = timeoutInMillis; return this; }

            public Builder SetSessionTimeout(TimeSpan sessionTimeout) { _config.SessionTimeout = sessionTimeout; return this; }

            public Builder SetDurableQueueDirectoryName(string directory) { _config.DurableQueueDirectoryName = directory; return this; }

            public Builder SetDurableQueueEncryption(IStorageEncryption encryption) { _config.DurableQueueEncryption = encryption; return this; }

            public Builder SetQueueLimit(int limit) { _config.QueueLimit = limit; return this; }

            public Builder SetEngagementsHandler(EngagementsAvailable handler) { _config.EngagementsHandler = handler; return this; }

            public Builder SetVisitorId(string visitorId) { _config.VisitorId = visitorId; return this; }

            public Builder SetCustomEventsPropertiesLimit(int limit) { _config.CustomEventsPropertiesLimit = limit; return this; }

            public Builder SetGlobalContextValuesLimit(int limit) { _config.GlobalContextValuesLimit = limit; return this; }

            public Builder SetAppInfo(Model.AppInfo appInfo) { _config.DesktopContext = new DesktopContext(appInfo); return this; }

            public Config Build()
            {
                return _config;
            }
        }
    }
}
