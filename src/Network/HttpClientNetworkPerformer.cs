/*
 * Performs HTTP GET and POST calls and wraps each outcome in a response object. One HttpClient,
 * built in the constructor with an optional proxy and User-Agent, serves every call until Dispose
 * releases it. PerformRequest does not throw: any caught failure, or a method other than GET or
 * POST, yields a response with no message, status 0 and the request URI set by hand.
 * NetworkResponse reads the body only on first access and keeps it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalvaRo.Network {
    /// <summary>
    /// Sends requests through one shared HttpClient; per-call headers never change its default
    /// headers.
    /// </summary>
    class NetworkPerformer : INetworkPerformer, IDisposable {
        private readonly HttpClient _httpClient;
        public NetworkPerformer(TimeSpan timeout, string userAgent, string proxy) {
            var handler = new HttpClientHandler();
            if (!string.IsNullOrEmpty(proxy)) {
                handler.Proxy = new WebProxy(proxy);
                handler.UseProxy = true;
            }
            // The handler is passed to the client, so disposing the client in Dispose also
            // releases the handler and its proxy settings.
            this._httpClient = new HttpClient(handler) {
                Timeout = timeout
            };
            if (!string.IsNullOrEmpty(userAgent)) {
                this._httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
            }
        }

        public void Dispose() {
            this._httpClient.Dispose();
        }

        public async Task<INetworkResponse> PerformRequest(HTTPMethod method, Uri uri, IDictionary<string, string> headers = null, byte[] content = null) {
            try {
                switch (method) {
                    case HTTPMethod.GET:
                        // Per-call headers go on this request alone, so the client's defaults
                        // stay as they are for every other call.
                        var request = new HttpRequestMessage(HttpMethod.Get, uri);
                        if (headers != null) {
                            foreach (var keyVal in headers) {
                                request.Headers.Add(keyVal.Key, keyVal.Value);
                            }
                        }
                        var response = await this._httpClient.SendAsync(request);
                        return new NetworkResponse(response);

                    case HTTPMethod.POST:
                        // Headers go on the content, so only content headers such as Content-Type
                        // fit here; a null body or a header the content rejects throws into the
                        // catch below and gives status 0.
                        var byteContent = new ByteArrayContent(content);
                        if (headers != null) {
                            foreach (var keyVal in headers) {
                                byteContent.Headers.Add(keyVal.Key, keyVal.Value);
                            }
                        }

                        var r = await this._httpClient.PostAsync(uri, byteContent);
                        return new NetworkResponse(r);
                }
            } catch {
            }
            // This is reached after a caught exception or an unmatched method. With no message
            // there is no request to take the Uri from, so it is set explicitly.
            return new NetworkResponse(null).OverrideUri(uri);
        }
    }

    class NetworkResponse : INetworkResponse {
        private HttpResponseMessage response;

        private string _responseStr;

        private Uri _uri;

        public Uri Uri {
            get {
                if (this._uri != null) {
                    return this._uri;
                }
                return this.response?.RequestMessage?.RequestUri;
            }
        }

        public int StatusCode {
            get {
                if (this.response != null) {
                    return (int) this.response.StatusCode;
                }

                // Zero means that no HTTP response came back at all.
                return 0;
            }
        }

        public string Response {
            get {
                if (this._responseStr == null) {
                    // This blocks the caller until the body is read, and the ConfigureAwait(false)
                    // in the read keeps that wait from needing the caller's synchronization
                    // context. With no message the result stays null, so each access repeats the
                    // check.
                    this._responseStr = GetStringResponseAsync().Result;
                }
                return this._responseStr;
            }
        }

        public NetworkResponse(HttpResponseMessage response) {
            this.response = response;
        }

        public NetworkResponse OverrideUri(Uri uri) {
            this._uri = uri;
            return this;
        }

        private async Task<string> GetStringResponseAsync() {
            if (this._responseStr == null && response != null) {
                var responseStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                this._responseStr = responseStr;
            }
            return this._responseStr;
        }
    }
}
