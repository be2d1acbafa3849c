using Newtonsoft.Json;

namespace JalvaRo.Configuration
{
    /// <summary>
    /// The configuration that the service returns for the api key.
    /// </summary>
    internal class RemoteConfiguration
    {
        [JsonProperty(PropertyName = "client", NullValueHandling = NullValueHandling.Ignore)]
        public ClientConfig Client { get; set; } = new ClientConfig();

        [JsonProperty(PropertyName = "connection")]
        public ConnectionConfig Connection { get; set; }

        [JsonProperty(PropertyName = "engagement")]
        public EngagementConfig Engagement { get; set; }
    }

    internal class ClientConfig
    {
        /// <summary>
        /// False turns the client off; absent leaves it on.
        /// </summary>
        [JsonProperty(PropertyName = "enabled")]
        public bool? Enabled { get; set; }
    }

    internal class ConnectionConfig
    {
        /// <summary>
        /// A host that replaces Config.Host and the data center's host.
        /// </summary>
        [JsonProperty(PropertyName = "proxy")]
        public string Proxy { get; set; }
    }

    internal class EngagementConfig
    {
        internal const int BacklogThresholdDefault = 1;
        internal const int SleepDefault = 1000;

        [JsonProperty(PropertyName = "enabled")]
        public bool Enabled { get; set; }

        [JsonProperty(PropertyName = "webSdkUrl")]
        public string WebSdkUrl { get; set; }

        /// <summary>
        /// The most events a flush may have sent for an engagement to be fetched after it.
        /// </summary>
        [JsonProperty(PropertyName = "backlogThreshold")]
        public int? BacklogThreshold { get; set; }

        /// <summary>
        /// Milliseconds to wait before an engagement is fetched.
        /// </summary>
        [JsonProperty(PropertyName = "sleepMilliSec")]
        public int? SleepMilliSec { get; set; }
    }
}
