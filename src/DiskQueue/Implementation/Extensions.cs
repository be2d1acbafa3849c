/*
 * Dictionary helpers that do one lookup and then either create a missing value or return a
 * default.
 */
using System.Collections.Generic;

namespace JalvaRo.DiskQueue.Implementation
{
    public static class Extensions
    {
        /// <summary>
        /// A missing key gets a fresh new TV() stored under it, so later calls find it.
        /// </summary>
        public static TV GetOrCreateValue<TV, TK>(this IDictionary<TK, TV> self, TK key) where TV : new()
        {
            TV value;
            if (self.TryGetValue(key, out value))
            {
                return value;
            }

            value = new TV();
            self.Add(key, value);

            return value;
        }

        /// <summary>
        /// A missing key yields default(TV), such as null or 0, without changing the dictionary.
        /// </summary>
        public static TV GetValueOrDefault<TV, TK>(this IDictionary<TK, TV> self, TK key)
        {
            var found = self.TryGetValue(key, out var value);

            return found ? value : default(TV);
        }
    }
}
