using JalvaRo.Model;
using Newtonsoft.Json;

namespace JalvaRo.Flush {
    /// <summary>
    /// Utility to calculate the size of the action
    /// when it, after serialization, is about to be sent
    /// out to the server.
    /// </summary>
    internal class ActionSizeCalculator {
        /// <summary>
        /// Convert to the string value and get the size of the action
        /// from that output.
        /// </summary>
        /// <param name="action">The action to calculate the size for.</param>
        /// <returns>The size of the action.</returns>
        public static int Calculate(BaseAction action) {
            // The size is the number of UTF-16 characters in the JSON, not bytes on the wire;
            // non-ASCII text takes more bytes than this count.
            return JsonConvert.SerializeObject(action).Length;
        }
    }
}
