using Newtonsoft.Json;

namespace JalvaRo.Model
{
    /// <summary>
    /// Marks the start of a session; the session id goes into the top-level "sessionId" field, not
    /// into the payload.
    /// </summary>
    internal class SessionInit : BaseAction {
        /// <summary>
        /// Identifies that this is an internal event coming from SDK instead of from the customer.
        /// </summary>
        [JsonIgnore]
        internal override bool IsInternal => true;
        /// <summary>
        /// Builds the action without OS, app or library details, which then stay null and are left
        /// out of the JSON.
        /// </summary>
        public SessionInit(string visitorId, string newSession) : base("sessionInitialized", visitorId) {
            this.SessionId = newSession;
        }

        [JsonConstructor]
        internal SessionInit(string visitorId, string newSession, OSInfo oSInfo, AppInfo appInfo, LibraryInfo libraryInfo) : base("sessionInitialized", visitorId) {
            this.SessionId = newSession;
            SetContext(oSInfo, appInfo, libraryInfo);
        }
    }
}
