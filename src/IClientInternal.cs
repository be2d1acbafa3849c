using System;
using System.Collections.Generic;
using JalvaRo.Configuration;
using JalvaRo.Engagements;
using JalvaRo.Model;

namespace JalvaRo
{
    /// <summary>
    /// Reports the outcome of each action to the client's Succeeded and Failed handlers.
    /// </summary>
    internal interface IActionStatusReport
    {
        void RaiseSuccess(BaseAction action);
        void RaiseFailure(BaseAction action, Exception e);
    }

    /// <summary>
    /// The client state that the request, flush, configuration and engagement parts read.
    /// </summary>
    internal interface IClientInternal : IActionStatusReport, IDisposable
    {
        Config Config { get; }
        string WriteKey { get; }
        string SessionId { get; }
        string VeltefenID { get; set; }
        IConfigurationManager RemoteConfig { get; }
        bool Enabled { get; }
        EngagementMonitor EngagementMonitor { get; }
        IDictionary<string, object> GlobalContext { get; }

        string GetHost();
        Uri GetUri(string path, IDictionary<string, object> uriParams);
        bool HasEngagementsHandler();
        void RaiseEngagements(string engagementObject);
    }
}
