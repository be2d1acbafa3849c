/*
 * Sends one batch synchronously to the bulk track endpoint and decides whether the batch can leave
 * the queue. It stamps the send time on the batch and on each action, and attaches the client's
 * current id. On a 2xx answer it stores any new id from the response and raises success for every
 * action. Otherwise it logs the error, reports it to the service and raises failure for every
 * action.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using JalvaRo.Exceptions;
using JalvaRo.Model;
using JalvaRo.Network;
using JalvaRo.ServerLog;
using JalvaRo.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalvaRo.Request
{
    internal interface IRequestHandler : IDisposable
    {
        /// <summary>
        /// Sends the batch and waits for the answer; true when the batch is done with, false when
        /// it must stay queued.
        /// </summary>
        bool MakeRequest(Batch batch);
    }

    /// <summary>
    /// Posts each batch to the bulk track endpoint and reports every action's outcome.
    /// </summary>
    internal class BlockingRequestHandler : IRequestHandler
    {
        private readonly IClientInternal _client;
        private readonly INetworkPerformer _networkPerformer;

        internal BlockingRequestHandler(IClientInternal client, int timeout)
        {
            _client = client;
            _networkPerformer = new NetworkFactory().GetNetworkPerformer(timeout);
        }

        public bool MakeRequest(Batch batch)
        {
            // The batch and every action share the same send timestamp, so all of them show one
            // send time.
            batch.SentAt = DateTimeExtension.NowInMilliSec();
            batch.veltefenID = _client.VeltefenID;
            foreach (var action in batch.batch)
            {
                action.SentTimestamp = batch.SentAt;
            }

            var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(batch, APIConstants.JsonSettings));
            var uri = _client.GetUri(APIConstants.API_Uri_Path_Track_Bulk, null);
            var headers = new Dictionary<string, string> { { "Content-Type", "application/json" } };
            // Run off the caller's synchronization context, so that waiting here cannot deadlock.
            var response = Task.Run(() => _networkPerformer.PerformRequest(HTTPMethod.POST, uri, headers, content)).Result;

            if (response.StatusCode >= 200 && response.StatusCode < 300)
            {
                // A non-empty id in the response replaces the client's VeltefenID. An id that is
                // missing or empty keeps the current one.
                var veltefenId = JObject.Parse(response.Response)[APIConstants.Response_Veltefen_Id]?.ToString();
                if (!string.IsNullOrEmpty(veltefenId))
                {
                    _client.VeltefenID = veltefenId;
                }
                batch.batch.ForEach(_client.RaiseSuccess);
                return true;
            }

            var message = $"Network HTTP Status Code {response.StatusCode} - sending batch: {uri}";
            Logger.Error(message);
            InternalLogger.LogError(InternalLogger.ErrorType.NETWORK_ERROR, message);
            var exception = new APIException(response.StatusCode.ToString(), message);
            batch.batch.ForEach(action => _client.RaiseFailure(action, exception));
            // The return value tells SendAll what to do. Status 0, meaning no answer, and any 5xx
            // return false, so the batch stays queued and sending stops. Any other status, such as
            // 404, returns true, so the batch is removed even though its actions were reported as
            // failed. For example, 503 keeps the batch and 400 drops it.
            return response.StatusCode > 0 && response.StatusCode < 500;
        }

        public void Dispose()
        {
            _networkPerformer.Dispose();
        }
    }
}
