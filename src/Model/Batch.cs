using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalvaRo.Model {
    /// <summary>
    /// The batch object that sends a chunk of messages to the server.
    /// </summary>
    internal class Batch {
        /// <summary>
        /// Identifier to mark which application this user received this message from.
        /// This property is mandatory.
        /// </summary>
        [JsonProperty(PropertyName = "apiKey")]
        internal string WriteKey { get; set; }

        /// <summary>
        /// Fixed ID to identify that the Batch is unique.
        /// </summary>
        [JsonProperty(PropertyName = "messageId")]
        internal string MessageId { get; private set; }
        
        /// <summary>
        /// The time at which event was created.
        /// This is needed for the retry mechanism.
        /// </summary>
        [JsonProperty(PropertyName = "sentAt")]
        internal long SentAt { get; set; }

        /// <summary>
        /// Actual batch of messages chunked by the flush level.
        /// </summary>
        [JsonProperty(PropertyName = "messages")]
        internal List<BaseAction> batch { get; set; }

        /// <summary>
        /// Anonymous Id that is shared by the application.
        /// </summary>
        [JsonProperty(PropertyName = "veltefenId")]
        internal string veltefenID { get; set; }

        /// <summary>
        /// Default constructor to define the batch Id.
        /// </summary>
        internal Batch() {
            // Every batch gets its own id, even when it holds the same messages as another batch.
            this.MessageId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The list is stored by reference, so changes the caller makes to it later show up in this
        /// batch.
        /// </summary>
        internal Batch(string writeKey, List<BaseAction> actions) : this() {
            this.WriteKey = writeKey;
            this.batch = actions;
        }
    }
}
