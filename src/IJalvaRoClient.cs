using System;
using System.Collections.Generic;
using JalvaRo.Configuration;
using JalvaRo.Engagements;
using JalvaRo.Model;

namespace JalvaRo
{
    /// <summary>
    /// Raised when an action could not be sent; a null action marks a call that was refused before
    /// it was queued.
    /// </summary>
    public delegate void FailedHandler(BaseAction action, Exception e);

    /// <summary>
    /// Raised when the service accepted an action.
    /// </summary>
    public delegate void SucceededHandler(BaseAction action);

    /// <summary>
    /// The public surface of <c>Client</c>.
    /// </summary>
    public interface IJalvaRoClient : IDisposable
    {
        bool Enabled { get; set; }
        bool EngagementsEnabled { get; set; }
        bool Initialized { get; }
        string WriteKey { get; }
        Config Config { get; }

        event FailedHandler Failed;
        event SucceededHandler Succeeded;
        event EngagementsAvailable Engagement;

        void Identify(string userId, Account account = null);
        void Identify(User user, Account account = null);
        void Track(string eventName, IDictionary<string, object> properties = null);
        IJalvaRoClient SetContext(string Key, object Value);
        object GetContextForKey(string Key);
        bool RemoveContextForKey(string Key);
        ICollection<string> GetContextKeys();
        void Flush();
        bool HasPendingEvents();
    }
}
