using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalvaRo.Model
{
    /// <summary>
    /// Custom event action being sent to the server.
    /// </summary>
    public class Track : BaseAction {

        /// <summary>
        /// Name of the event that tracks the properties along with it.
        /// </summary>
        [JsonIgnore]
        public string EventName {
            get => GetPayloadProperty<string>("customEventName");
            // Setting a null name removes "customEventName" from the payload instead of writing
            // null.
            set => AddPayloadProperty("customEventName", value);
        }

        /// <summary>
        /// Properties of the event that needs to ne tracked.
        /// </summary>
        [JsonIgnore]
        public IDictionary<string, object> Properties {
            get => GetPayloadProperty<IDictionary<string, object>>("customEventProperties");
            set => AddPayloadProperty("customEventProperties", value);
        }

        internal Track(string visitorId, string eventName, IDictionary<string, object> properties = null) 
            : base("custom", visitorId) {
            this.EventName = eventName;
            // A null properties argument is replaced by an empty dictionary, so
            // "customEventProperties" is always present in the payload.
            this.Properties = properties ?? new Dictionary<string, object>();
        }

        [JsonConstructor]
        internal Track(
            string visitorId, 
            string eventName, 
            OSInfo oSInfo, 
            AppInfo appInfo, 
            LibraryInfo libraryInfo, 
            IDictionary<string, object> properties = null) 
            : base("custom", visitorId) {
            this.EventName = eventName;
            this.Properties = properties ?? new Dictionary<string, object>();
            SetContext(oSInfo, appInfo, libraryInfo);
        }
    }
}
