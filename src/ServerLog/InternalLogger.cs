/*
 * Sends the SDK's own error reports to the service without blocking the caller. The client and
 * network performer are kept in static fields set by Init, so every report after Init goes through
 * them. One overload posts a short message to the server log endpoint. The other posts flow, error
 * type, exception text and desktop context to the admin console endpoint. Failures inside the
 * background task, including a call made before Init, are caught and logged at debug level only.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using JalvaRo.Network;
using JalvaRo.Utilities;
using Newtonsoft.Json;

namespace JalvaRo.ServerLog
{
    /// <summary>
    /// Reports the SDK's own errors to the service, in the background; it never throws.
    /// </summary>
    internal static class InternalLogger
    {
        internal enum Flow
        {
            TRACKING
        }

        internal enum ErrorType
        {
            INVALID_REQUIRED_PARAM,
            GENERAL_ERROR,
            NETWORK_ERROR
        }

        internal enum ActionType
        {
            identify,
            custom
        }

        /// <summary>
        /// This is serialized as the analytic data of an admin console report.
        /// </summary>
        internal class AnalyticsErrorDataApi
        {
            [JsonProperty(PropertyName = "actionType")]
            public string ActionType { get; }

            /// <summary>
            /// The parameter or setting that the error is about.
            /// </summary>
            [JsonProperty(PropertyName = "parameter")]
            public string Parameter { get; }

            internal AnalyticsErrorDataApi(ActionType actionType, string parameter)
            {
                // The enum member's name is stored as text, so identify is sent as "identify".
                ActionType = actionType.ToString();
                Parameter = parameter;
            }
        }

        private static IClientInternal _client;
        private static INetworkPerformer _networkPerformer;

        /// <summary>
        /// Calling Init again replaces the client and the performer for all later reports. The
        /// earlier performer is not disposed here.
        /// </summary>
        internal static void Init(IClientInternal client, INetworkPerformerFactory networkFactory)
        {
            _client = client;
            _networkPerformer = networkFactory.GetNetworkPerformer(client.Config.Timeout);
        }

        /// <summary>
        /// The message is prefixed with the error type's name, for example "NETWORK_ERROR: ...",
        /// and is sent with the host, the API key and the app version.
        /// </summary>
        internal static void LogError(ErrorType errorType, string message)
        {
            Post(APIConstants.API_Uri_Server_Log, client => new Dictionary<string, object>
            {
                { APIConstants.Log_Error_Message, $"{errorType}: {message}" },
                { APIConstants.Log_Error_Url, client.GetHost() },
                { APIConstants.Log_Error_ApiKey, client.Config.ApiKey },
                { APIConstants.Log_Error_Version, client.Config.DesktopContext?.AppInfo?.Version }
            });
        }

        internal static void LogError(Flow flow, ErrorType errorType, Exception exception, AnalyticsErrorDataApi analyticsErrorData)
        {
            Post(APIConstants.API_Uri_Admin_Console, client => new Dictionary<string, object>
            {
                { APIConstants.Log_Error_ApiKey, client.Config.ApiKey },
                { APIConstants.AConsole_Error_Veltefen_Id, client.VeltefenID },
                { APIConstants.AConsole_Error_Desktop_Context, client.Config.DesktopContext },
                { APIConstants.AConsole_Error_Flow_Type, flow.ToString() },
                { APIConstants.AConsole_Error_Type, errorType.ToString() },
                { APIConstants.AConsole_Error_Analytic_Data, analyticsErrorData },
                { APIConstants.AConsole_Error_Exception_Details, exception?.ToString() }
            });
        }

        private static void Post(string path, Func<IClientInternal, Dictionary<string, object>> makeBody)
        {
            // The static fields are copied into locals first, so a report already started keeps
            // the client and performer it began with, even if Init runs again in the meantime.
            var client = _client;
            var networkPerformer = _networkPerformer;
            Task.Run(async () =>
            {
                try
                {
                    // The body is built inside the try, so an exception thrown while reading
                    // client values is caught as well.
                    var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(makeBody(client), APIConstants.JsonSettings));
                    var headers = new Dictionary<string, string> { { "Content-Type", "application/json" } };
                    var response = await networkPerformer.PerformRequest(HTTPMethod.POST, client.GetUri(path, null), headers, content);
                    // Any status other than 200 is only logged. The report is not retried.
                    if (response.StatusCode != 200)
                    {
                        Logger.Debug($"Error report not taken, HTTP status {response.StatusCode}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Error report failed: " + e.Message);
                }
            });
        }
    }
}
