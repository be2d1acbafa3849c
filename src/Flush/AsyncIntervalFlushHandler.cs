using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalvaRo.Model;
using JalvaRo.Request;
using JalvaRo.Storage;
using JalvaRo.Utilities;

namespace JalvaRo.Flush
{
    /// <summary>
    /// Queues actions in a store and sends them in batches, on a timer and on demand; only one
    /// flush runs at a time.
    /// </summary>
    internal class AsyncIntervalFlushHandler : IFlushHandler
    {
        private const int FLUSH_INTERVAL_MILLIS = 5000;
        private const int MAX_BATCH_SIZE = 500 * 1024;

        private readonly IClientInternal _client;
        private readonly IBatchFactory _batchFactory;
        private readonly IRequestHandler _requestHandler;
        private readonly IActionsStore _store;
        private readonly Timer _timer;
        private readonly object _flushLock = new object();
        private bool _disposed;

        public event EventHandler<FinishFlushEventArgs> DidFinishFlushEvents;

        internal AsyncIntervalFlushHandler(IClientInternal client, IBatchFactory batchFactory, IRequestHandler requestHandler, IActionsStore store)
        {
            _client = client;
            _batchFactory = batchFactory;
            _requestHandler = requestHandler;
            _store = store;
            _timer = new Timer(_ => OnTimer(), null, FLUSH_INTERVAL_MILLIS, FLUSH_INTERVAL_MILLIS);
        }

        public void Process(BaseAction action)
        {
            action.Size = ActionSizeCalculator.Calculate(action);
            _store.Add(action);
        }

        public void Flush()
        {
            lock (_flushLock)
            {
                if (_disposed)
                {
                    return;
                }
                var sent = SendAll(_store, _batchFactory, _requestHandler);
                DidFinishFlushEvents?.Invoke(this, new FinishFlushEventArgs(sent));
            }
        }

        public bool HasPendingActions()
        {
            return _store.Count > 0;
        }

        /// <summary>
        /// Sends the actions that the store holds now, oldest first, in batches of at most
        /// MAX_BATCH_SIZE, and removes each batch that is done with; stops at the first batch that
        /// must stay queued. Returns how many actions were removed.
        /// </summary>
        internal static int SendAll(IActionsStore store, IBatchFactory batchFactory, IRequestHandler requestHandler)
        {
            var sent = 0;
            var pending = store.Peek(store.Count);
            while (sent < pending.Count)
            {
                var actions = new List<BaseAction>();
                var size = 0;
                foreach (var action in pending.Skip(sent))
                {
                    if (actions.Count > 0 && size + action.Size > MAX_BATCH_SIZE)
                    {
                        break;
                    }
                    actions.Add(action);
                    size += action.Size;
                }

                if (!requestHandler.MakeRequest(batchFactory.Create(actions)))
                {
                    break;
                }
                store.Remove(actions.Count);
                sent += actions.Count;
            }
            return sent;
        }

        private void OnTimer()
        {
            // A flush still running makes this tick a no-op.
            if (!_client.Enabled || !Monitor.TryEnter(_flushLock))
            {
                return;
            }
            try
            {
                Flush();
            }
            catch (Exception e)
            {
                Logger.Error("Interval flush error: " + e.Message);
            }
            finally
            {
                Monitor.Exit(_flushLock);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
            lock (_flushLock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _store.Dispose();
                _requestHandler.Dispose();
            }
        }
    }
}
