#region Usings

using System;
using System.Threading;

using Galvoza.Core.Utilities;
#endregion

namespace Galvoza.Core.Utilities {

    /// <summary>
    /// Calls the idle callback once when no SignalActivity has happened for IdleTime. It then
    /// re-arms and waits for fresh activity before it can fire again.
    /// </summary>
    internal class ActivityTimer : IDisposable {

        // underlying timer mechanism
        private readonly Timer m_Timer;
        // The object we use to lock
        private readonly Object SyncRoot = new Object();
        // Whether this object has been disposed
        private bool m_fDisposed = false;

        /// <summary>
        /// Written under SyncRoot. It is read in OnTimer after the lock is released, so a callback
        /// set during a tick may or may not be used.
        /// </summary>
        private IdleCallback m_IdleCallback;

        // Time span which has to elapse to have globidle be signaled
        private TimeSpan m_IdleTimeSpanBeforeEvent = TimeSpan.Zero;
        // If run, the last time activity was signaled
        private DateTime? m_LastActionTime = null;

        /// <summary>
        /// The timer is created unarmed. Nothing runs until Start is called.
        /// </summary>
        public ActivityTimer(IdleCallback callback, TimeSpan tsIdleTime) {
            m_Timer = new Timer(new TimerCallback(OnTimer));
            Callback = callback;
            IdleTime = tsIdleTime;
        }

        // The timer logic
        private void OnTimer(Object objState) {
            // Every timer change is made under the lock so it cannot interleave with Dispose. The
            // disposed check stops a tick that was already queued from re-arming a disposed timer.
            lock (SyncRoot) {
                if (m_fDisposed) {
                    return;
                }

                // With no activity recorded, the timer only polls again after one full IdleTime
                // and never fires the callback.
                if (m_LastActionTime == null) {
                    // no activity yet so just wait again
                    m_Timer.Change((int)m_IdleTimeSpanBeforeEvent.TotalMilliseconds, Timeout.Infinite);
                    return;
                } else {
                    // UtcNow keeps the gap free of local clock changes for daylight saving.
                    TimeSpan tsGap = DateTime.UtcNow - (DateTime)m_LastActionTime;

                    // If IdleTime is 30s and activity was 10s ago, the timer is re-armed for the
                    // remaining 20s.
                    if (tsGap < m_IdleTimeSpanBeforeEvent) {
                        // not ready so reset for remaining time
                        m_Timer.Change((int)(m_IdleTimeSpanBeforeEvent.Subtract(tsGap)).TotalMilliseconds, Timeout.Infinite);
                        return;
                    } else {
                        // we are ready so set time to indefinite to await for next activity signal
                        // before we restart
                        m_LastActionTime = null;
                        // Clearing the time means the next tick fires only after new activity, so
                        // idle is reported once per quiet spell.
                        m_Timer.Change((int)m_IdleTimeSpanBeforeEvent.TotalMilliseconds, Timeout.Infinite);
                    }
                }
            }
            // end locked section

            // now outside lock ... raise the idle callback
            if(m_IdleCallback != null) {
                // Callback exceptions are swallowed, so a failing callback never stops the timer.
                try {
                    m_IdleCallback();
                } catch {
                    // do nothing for now keep going i.e. just like an event
                }
            }
        }

        // this is the most important method we call on any I/O to verify
        // as long as we call this frequently enough our idle event wont fire
        public void SignalActivity() {
            // Only records the time. The timer is not re-armed here; the next scheduled tick
            // measures the gap.
            lock (SyncRoot) {
                m_LastActionTime = DateTime.UtcNow;
            }
        }

        public IdleCallback Callback {
            set {
                lock (SyncRoot) {
                    m_IdleCallback = value;
                }
            }
        }

        // clears the last activity time
        public void Reset() {
            lock (SyncRoot) {
                m_LastActionTime = null;
            }
        }

        // Start the idle timer
        public void Start() {
            lock (SyncRoot) {
                // The first tick runs at once. Later ticks are scheduled one at a time by OnTimer,
                // always one-shot.
                m_Timer.Change(0, Timeout.Infinite);
            }
        }

        public TimeSpan IdleTime {
            set {
                lock (SyncRoot) {
                    // Used from the next re-arm onward. A tick already scheduled keeps its old
                    // delay.
                    m_IdleTimeSpanBeforeEvent = value;
                }
            }
        }

#region IDisposable Support
        // Do the dispose
        protected void InternalDispose(bool fDisposing) {
            // Safe to call more than once: the timer is disposed only on the first call. Taking
            // the lock keeps this apart from an OnTimer pass that is running.
            lock (SyncRoot) {
                if (!m_fDisposed) {
                    if (fDisposing) {
                        m_Timer.Dispose();
                    }
                    m_fDisposed = true;
                }
            }
        }

        // .net code for dispose pattern
        public void Dispose() {
            InternalDispose(true);
        }
#endregion
    }

}
