/*
 * Event data for a finished flush, holding an events count fixed at construction.
 */
using System;

namespace JalvaRo.Flush
{
    public class FinishFlushEventArgs : EventArgs
    {
        public int EventsCount { get; private set; }
        public FinishFlushEventArgs(int eventsCount)
        {
            EventsCount = eventsCount;
        }
    }
}
