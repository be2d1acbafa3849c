/*
 * Fetches the remote configuration for the API key on the thread pool and exposes the most recent
 * one that was parsed. Each call to FetchConfiguration starts its own fetch and returns at once.
 * Failures are only logged and leave the previous value in place. The single network performer is
 * created in the constructor, shared by all fetches and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalvaRo.Network;
using JalvaRo.Utilities;
using Newtonsoft.Json;

namespace JalvaRo.Configuration
{
    internal interface IConfigurationManager : IDisposable
    {
        RemoteConfiguration Configuration { get; }
        void FetchConfiguration();
    }

    /// <summary>
    /// Fetches the remote configuration in the background; it stays null until a fetch succeeds.
    /// </summary>
    internal class ConfigurationManager : IConfigurationManager
    {
        private readonly IClientInternal _client;
        private readonly INetworkPerformer _networkPerformer;

        public RemoteConfiguration Configuration { get; private set; }

        internal ConfigurationManager(IClientInternal client, INetworkPerformerFactory networkFactory)
        {
            _client = client;
            // The performer is built once, with Config.Timeout in milliseconds, and is reused by
            // every later fetch.
            _networkPerformer = networkFactory.GetNetworkPerformer(client.Config.Timeout);
        }

        public void FetchConfiguration()
        {
            // The caller does not wait for this task, so Configuration can still be null, or still
            // hold the old value, right after the call returns.
            Task.Run(async () =>
            {
                try
                {
                    var uri = _client.GetUri(APIConstants.API_Uri_Path_Config, new Dictionary<string, object> { { APIConstants.Product_Key, _client.Config.ApiKey } });
                    var response = await _networkPerformer.PerformRequest(HTTPMethod.GET, uri);
                    if (response.StatusCode == 200)
                    {
                        // Only status 200 is parsed. A body that deserializes to null, such as the
                        // literal null, keeps the earlier configuration instead of clearing it.
                        Configuration = JsonConvert.DeserializeObject<RemoteConfiguration>(response.Response) ?? Configuration;
                    }
                    else
                    {
                        Logger.Error($"Fetching the configuration failed with HTTP status {response.StatusCode}: {response.Uri}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Fetching the configuration failed: " + e.Message);
                }
            });
        }

        public void Dispose()
        {
            _networkPerformer.Dispose();
        }
    }
}
