/*
 * Builds each Batch from the given actions and the write key fixed at construction, so every batch
 * from one factory shares that key.
 */
using System.Collections.Generic;

using JalvaRo.Model;

namespace JalvaRo.Flush
{
    class SimpleBatchFactory : IBatchFactory
    {
        private string _writeKey;

        internal SimpleBatchFactory(string writeKey)
        {
            _writeKey = writeKey;
        }

        public Batch Create(List<BaseAction> actions)
        {
            return new Batch(actions: actions, writeKey: _writeKey);
        }
    }
}
