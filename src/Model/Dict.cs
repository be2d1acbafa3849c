using System;
using System.Collections.Generic;

namespace JalvaRo.Model
{
    /// <summary>
    /// Concat uses Add, so a duplicate key throws ArgumentException instead of replacing the value.
    /// </summary>
    [Obsolete("Stop Using Dict. Instead use Dictionary<string, object> with Concat method that returns back the dictionary")]
    public class Dict : Dictionary<string, object>
    {
        /// <summary>
        /// Adds the key and value pair and returns the same Dict so further pairs can be chained.
        /// </summary>
        /// <param name="key">Key related to the value that identifies the property to be tracked</param>
        /// <param name="val">Value associated with the key that was provided</param>
        public Dict Concat(string key, object val)
        {
            Add(key, val);
            return this;
        }
    }
}
