/*
 * Declares how queued actions become a Batch and what a flush handler provides: queueing an
 * action, flushing, reporting pending actions, and an event raised when a flush finishes.
 */
using System;
using System.Collections.Generic;
using JalvaRo.Model;

namespace JalvaRo.Flush
{
    internal interface IBatchFactory
    {
        Batch Create(List<BaseAction> actions);
    }

    internal interface IFlushHandler : IDisposable
    {
        event EventHandler<FinishFlushEventArgs> DidFinishFlushEvents;

        void Process(BaseAction action);
        void Flush();
        bool HasPendingActions();
    }
}
