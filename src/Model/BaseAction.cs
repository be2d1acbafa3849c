using System;
using System.Collections.Generic;
using JalvaRo.Utilities;
using Newtonsoft.Json;

namespace JalvaRo.Model {
    /// <summary>
    /// Base action type class.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public abstract class BaseAction
    {
        /// <summary>
        /// Identifier to mark which application this user received this message from.
        /// This property is mandatory.
        /// </summary>
        [JsonProperty(PropertyName = "apiKey")]
        public string ProductKey { get; set; }

        /// <summary>
        /// Visitor Id provided by <c>CustomerId</c> if logged in else the anonymous
        /// id that was generated for this user.
        /// </summary>
        [JsonProperty(PropertyName = "visitorId")]
        public string PXUserId { get; set; }

        /// <summary>
        /// Anonymous Id that is generated on app start and associated with
        /// an event that was generated while there was no user identified with it.
        /// </summary>
        [JsonProperty(PropertyName = "veltefenId")]
        internal string VeltefenId { get; set; }

        /// <summary>
        /// The details about the session Id associated with the
        /// event recorded.
        /// </summary>
        [JsonProperty(PropertyName = "sessionId")]
        internal string SessionId { get; set; }

        /// <summary>
        /// Fixed Id identifying that a specific event was triggered.
        /// This id is generated when the action is created.
        /// </summary>
        [JsonProperty(PropertyName = "messageId")]
        public string MessageId { get; private set; }

        /// <summary>
        /// Type to identify the type of event that was recorded using SDK.
        /// This is mapped from client to server to identify the source of the message and how to
        /// handle it by the receiving server.
        /// </summary>
        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public string Type { get; set; }

        /// <summary>
        /// UTC milliseconds moment when this manual event/action happened.
        /// Send with REQUIRED events to override arrival time as the event moment.
        /// Otherwise, subsequent flushes could compute inaccurate stats.
        /// </summary>
        [JsonProperty(PropertyName = "eventTimestamp")]
        public long Timestamp { get; internal set; }

        /// <summary>
        /// UTC milliseconds moment sent by client when proper timestamp could not be determined.
        /// PX computes the true timestamp by comparing this value with the Arrival Time.
        /// </summary>
        [JsonProperty(PropertyName = "sentTimestamp")]
        public long SentTimestamp { get; set; }

        /// <summary>
        /// Add in the any global context values to be sent with the current event.
        /// </summary>
        [JsonIgnore]
        public IDictionary<string, object> GlobalContext {
            get => GetPayloadProperty<IDictionary<string, object>>("globalContext");
            set => AddPayloadProperty("globalContext", value);
        }

        /// <summary>
        /// Payload to be sent to the server to be processed.
        /// </summary>
        [JsonProperty(PropertyName = "payload")]
        internal IDictionary<string, object> EventPayload { get; private set; }

        /// <summary>
        /// OS Information for the device system. 
        /// </summary>
        [JsonProperty(PropertyName = "osInfo")]
        public OSInfo OSInfo { get; private set; }


        /// <summary>
        /// App Information based on the app with which the event is being tracked.
        /// This is sent only if sendAppInfo is set to true.
        /// </summary>
        [JsonProperty(PropertyName = "appInfo")]
        public AppInfo AppInfo { get; private set; }

        /// <summary>
        /// Library information to track which library is sitting on top of the app and tracking events through
        /// PX SDK.
        /// </summary>
        [JsonProperty(PropertyName = "libInfo")]
        public LibraryInfo LibraryInfo { get; private set; }

        /// <summary>
        /// The size of the Serialized Action being sent.
        /// </summary>
        [JsonIgnore]
        public int Size { get; set; }

        /// <summary>
        /// Lets SDK-generated actions such as SessionInit be told apart from customer actions; it
        /// is not serialized.
        /// </summary>
        [JsonIgnore]
        internal virtual bool IsInternal => false;
        /// <summary>
        /// Each action gets a fresh message id and a creation time in milliseconds, so two actions
        /// built with the same data still differ.
        /// </summary>
        internal BaseAction(string type, string visitorId)
        {
            Type = type;
            MessageId = Guid.NewGuid().ToString();
            Timestamp = DateTimeExtension.NowInMilliSec();
            PXUserId = visitorId;
        }

        /// <summary>
        /// OS, app and library details are stored by reference, and a null passed here is left out
        /// of the JSON because of the null handling on the class.
        /// </summary>
        internal void SetContext(OSInfo osInfo, AppInfo appInfo, LibraryInfo libraryInfo) {
            this.OSInfo = osInfo;
            this.AppInfo = appInfo;
            this.LibraryInfo = libraryInfo;
        }

        internal void AddPayloadProperty(string key, object value) {
            // A null or empty key is ignored without error.
            if (string.IsNullOrEmpty(key)) return;

            // Setting a null value removes the key, and an emptied payload becomes null again so
            // that no "payload" field is written.
            if (value == null) {
                EventPayload?.Remove(key);
                if (EventPayload?.Count == 0) {
                    EventPayload = null;
                }
                return;
            }
            if (EventPayload == null) {
                EventPayload = new Dictionary<string, object>();
            }
            EventPayload[key] = value;
        }
        internal T GetPayloadProperty<T>(string key) {
            if (EventPayload != null && EventPayload.ContainsKey(key)) {
                // The cast throws InvalidCastException when the stored value is not a T, for
                // example a User read back as an Account.
                return (T)EventPayload?[key];
            }
            // Returns null, or zero for value types, when the key is absent or there is no payload
            // at all.
            return default;
        }
    }
}
