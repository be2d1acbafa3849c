/*
 * Keeps one session id that slides forward on each read. Reading SessionID after a gap longer than
 * TimeSpan, or calling ResetSession, creates a new GUID. Generated then reports the new and the
 * old id. All state changes happen under one lock, and handlers are invoked after that lock is
 * released.
 */
using System;

namespace JalvaRo.Session
{
    internal delegate void SessionGenerated(string newSession, string oldSession);

    internal interface ISessionManager
    {
        string SessionID { get; }
        TimeSpan TimeSpan { get; set; }
        event SessionGenerated Generated;
        void ResetSession();
    }

    /// <summary>
    /// A session lasts while it is read at least once every <c>TimeSpan</c>; the first read, a read
    /// after a longer pause and <c>ResetSession</c> each start a new one and raise Generated.
    /// </summary>
    internal class DesktopSession : ISessionManager
    {
        private readonly object _lock = new object();
        private string _sessionId;
        private DateTime _lastRead;

        public TimeSpan TimeSpan { get; set; } = TimeSpan.FromMinutes(30);

        public event SessionGenerated Generated;

        public string SessionID
        {
            get
            {
                string oldSession = null;
                string session;
                lock (_lock)
                {
                    var now = DateTime.UtcNow;
                    // With a span of 30 minutes, reads at 10:00 and 10:20 keep the same id,
                    // because each read moves _lastRead forward. A read at 10:51 is 31 minutes
                    // after the last one and starts a new id.
                    if (_sessionId == null || now - _lastRead > TimeSpan)
                    {
                        // On the first read the old id is reported as an empty string.
                        // ResetSession instead passes null when no session existed yet.
                        oldSession = _sessionId ?? string.Empty;
                        _sessionId = Guid.NewGuid().ToString();
                    }
                    _lastRead = now;
                    session = _sessionId;
                }

                // Only a read that created an id sets oldSession, so an ordinary read raises no
                // event.
                if (oldSession != null)
                {
                    Generated?.Invoke(session, oldSession);
                }
                return session;
            }
        }

        /// <summary>
        /// This always starts a new id and raises Generated, whatever the time since the last read.
        /// </summary>
        public void ResetSession()
        {
            string oldSession;
            string session = Guid.NewGuid().ToString();
            lock (_lock)
            {
                oldSession = _sessionId;
                _sessionId = session;
                _lastRead = DateTime.UtcNow;
            }
            Generated?.Invoke(session, oldSession);
        }
    }
}
