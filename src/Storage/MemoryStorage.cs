/*
 * Keeps the action queue only in memory, oldest first, and every member locks the list. Nothing
 * outlives the process, so Dispose has nothing to release.
 */
using System;
using System.Collections.Generic;
using JalvaRo.Model;

namespace JalvaRo.Storage
{
    internal class MemoryStorage : IActionsStore
    {
        private readonly List<BaseAction> _actions = new List<BaseAction>();
        private readonly int _limit;

        internal MemoryStorage(int limit)
        {
            _limit = limit;
        }

        public int Count
        {
            get { lock (_actions) { return _actions.Count; } }
        }

        public void Add(BaseAction action)
        {
            lock (_actions)
            {
                _actions.Add(action);
                if (_actions.Count > _limit)
                {
                    // One drop per Add keeps the list at the limit: limit 2 with A, B, C leaves B,
                    // C.
                    _actions.RemoveAt(0);
                }
            }
        }

        public List<BaseAction> Peek(int n)
        {
            lock (_actions)
            {
                // Math.Min lets n exceed the count; GetRange returns a copy.
                return _actions.GetRange(0, Math.Min(n, _actions.Count));
            }
        }

        public void Remove(int n)
        {
            lock (_actions)
            {
                _actions.RemoveRange(0, Math.Min(n, _actions.Count));
            }
        }

        public void Dispose()
        {
        }
    }
}
