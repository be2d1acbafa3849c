/*
 * Declares the HTTP layer that the SDK uses. A request returns its URI, its status code, which is
 * 0 when no answer came, and its body. A factory builds a performer for a given timeout and an
 * optional user agent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalvaRo.Network
{
    internal enum HTTPMethod
    {
        GET,
        POST
    }

    internal interface INetworkResponse
    {
        Uri Uri { get; }

        /// <summary>
        /// 0 when no HTTP answer was received.
        /// </summary>
        int StatusCode { get; }

        string Response { get; }
    }

    internal interface INetworkPerformer : IDisposable
    {
        Task<INetworkResponse> PerformRequest(HTTPMethod method, Uri uri, IDictionary<string, string> headers = null, byte[] content = null);
    }

    internal interface INetworkPerformerFactory
    {
        INetworkPerformer GetNetworkPerformer(int timeoutInMillis, string userAgent = null);
    }

    /// <summary>
    /// Makes a <c>NetworkPerformer</c> with its own HttpClient.
    /// </summary>
    internal class NetworkFactory : INetworkPerformerFactory
    {
        public INetworkPerformer GetNetworkPerformer(int timeoutInMillis, string userAgent = null)
        {
            // Each call returns a new performer with its own HttpClient. The caller owns it and
            // must dispose it, as ConfigurationManager and BlockingRequestHandler do.
            return new NetworkPerformer(TimeSpan.FromMilliseconds(timeoutInMillis), userAgent, null);
        }
    }
}
