using System;
using System.Collections.Generic;

namespace JalvaRo.Engagements
{
    /// <summary>
    /// Hands an engagement to the application: the page to show, the script commands to run in it
    /// after it loads, the name under which the monitor must be exposed to the page as its host
    /// object, and the engagement as the service sent it.
    /// </summary>
    public delegate void EngagementsAvailable(EngagementMonitor monitor, string html, List<string> scriptCommands, string hostObjectName, string engagementJson);

    internal interface IEngagementManager : IDisposable
    {
        void CheckForEngagements(int size);
    }

    /// <summary>
    /// Follows an engagement from its arrival to its close. The page calls it as
    /// window.HostObject.cefQuery(name, json); the application passes those calls to CefQuery.
    /// </summary>
    public class EngagementMonitor
    {
        public event Action OnEngagementRecieved;
        public event Action OnEngagementShown;
        public event Action OnEngagementClosed;

        /// <summary>
        /// Takes a message of the engagement page: EngagementDrawn and EngagementClosed are
        /// followed; the others are not.
        /// </summary>
        public void CefQuery(string name, string data)
        {
            switch (name)
            {
                case "EngagementDrawn":
                    OnEngagementShown?.Invoke();
                    break;
                case "EngagementClosed":
                    OnEngagementClosed?.Invoke();
                    break;
            }
        }

        internal void EngagementRecieved()
        {
            OnEngagementRecieved?.Invoke();
        }
    }
}
