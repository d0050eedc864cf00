using System;
using System.Collections;
using System.Threading;
using System.Timers;
using CyneTro.Logging;

namespace Galvoza.Core.Utilities
{
    /// <summary>
    /// TimedTable is a subclass of Hashtable that times out entries. TimedTables can 
    /// optionally be set to timeout after a specified timespan.
    /// 
    /// </summary>
    internal class TimedTable : Hashtable
    {
        /// <summary>
        /// Milliseconds. Used by the two-argument Add, and as the fallback timer interval when a
        /// computed interval is rejected.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 10000; //Default expiry is 10 seconds

        /// <summary>
        /// Maps each key to its current TimedObject.
        /// </summary>
        private Hashtable m_timedLookup = new Hashtable();
        private object m_lock = new object();

        /// <summary>
        /// UpdateNextTimeout and OnTimer read index 0 as the entry that expires first, so this list
        /// must stay ordered by TimedObject.CompareTo.
        /// </summary>
        private SortableList m_timelist;
        private DateTime m_nextExpiry = DateTime.MaxValue;
        private System.Timers.Timer m_timer;

        /// <summary>
        /// TimedObject is a private class containing the timed objects.
        /// </summary>
        private class TimedObject : IComparable
        {
            private object m_key;
            private DateTime m_expires;

            public object Key
            {
                get { return m_key; }
            }

            public DateTime Expires
            {
                get { return m_expires; }
                set { m_expires = value; }
            }

            public bool Expired
            {
                get
                {
                    // The comparison is strict, so an entry whose expiry equals the current time
                    // is not yet expired.
                    if (m_expires < DateTime.Now) return true;
                    return false;
                }
            }

            public TimedObject(object key, DateTime expires)
            {
                m_key = key;
                m_expires = expires;
            }

            /// <summary>
            /// Entries are ordered by expiry alone, so entries for different keys with the same
            /// expiry compare equal.
            /// </summary>
            public int CompareTo(object obj)
            {
                var p = obj as TimedObject;

                if (p == null) throw new ArgumentException("This is not a TimedObject");

                return (m_expires.CompareTo(p.Expires));
            }
        }

        public TimedTable()
        {
            m_timer = new System.Timers.Timer();
            // This is a one-shot timer. Each Elapsed pass ends in UpdateNextTimeout, which sets
            // the interval and starts it again.
            m_timer.AutoReset = false;
            m_timer.Enabled = false;
            // Timer.Interval must be greater than zero, so 1 ms stands in until the first entry is
            // added.
            m_timer.Interval = 1;
            m_timer.Elapsed += OnTimer;
            m_timelist = new SortableList();
        }

        /// <summary>
        /// Adds an object to the cache with a specified timeout value.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="timeout"></param>
        public void Add(Object key, Object value, int timeout)
        {
            // The timeout is in milliseconds from now. Zero or a negative value adds an entry that
            // is already expired and goes on the next 1 ms tick.
            Add(key, value, DateTime.Now.AddMilliseconds(timeout));
        }

        /// <summary>
        /// Adds an object to the cache with the default timeout value of 10 seconds.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public override void Add(Object key, Object value)
        {
            // Default to 10 second expiration on normal
            // Hashtable adds
            Add(key, value, DateTime.Now.AddMilliseconds(DEFAULT_TIMEOUT));
        }

        public override ICollection Keys
        {
            get
            {
                // Hashtable returns a live view, so this lock covers fetching the collection, not
                // a later enumeration of it.
                lock (SyncRoot)
                {
                    return base.Keys;
                }
            }
        }

        public override ICollection Values
        {
            get
            {
                lock (SyncRoot)
                {
                    return base.Values;
                }
            }
        }

        /// <summary>
        /// Removes an object from the cache.
        /// </summary>
        /// <param name="key"></param>
        public override void Remove(object key)
        {
            lock (SyncRoot)
            {
                base.Remove(key);
                // Keys are compared with Equals, as the table compares them, so an equal key built
                // apart from the one passed to Add finds its list entry too.
                for (var i = 0;
                     i < m_timelist.Count;
                     i++)
                {
                    var p = (TimedObject) m_timelist[i];
                    if (Equals(key, p.Key))
                    {
                        m_timelist.Remove(p);
                        break;
                    }
                }
                // The removed entry may have been the earliest one, so the timer is rescheduled.
                UpdateNextTimeout();
            }
        }

        public override void Clear()
        {
            lock (SyncRoot)
            {
                base.Clear();
                m_timelist.Clear();
                m_timer.Enabled = false;
                m_timer.Interval = 1;
                m_nextExpiry = DateTime.MaxValue;
            }
        }

        public void Dispose()
        {
            lock (SyncRoot)
            {
                // Clear runs first and disables the timer, so no Elapsed pass starts against the
                // emptied table.
                Clear();
                m_timer.Dispose();
            }
        }

        private void Add(object key, object value, DateTime expires)
        {
            lock (SyncRoot)
            {
                // base.Add throws ArgumentException for a duplicate key before the expiry list is
                // touched, so a failed Add leaves no stray TimedObject.
                base.Add(key, value);
                var timedObject = new TimedObject(key, expires);
                m_timelist.Add(timedObject);
                m_timedLookup[key] = timedObject;
                UpdateNextTimeout();
            }
        }

        private void UpdateNextTimeout()
        {
            if (m_timelist.Count == 0)
            {
                m_timer.Stop();
                return;
            }

            // Determine when the next timeout will be
            var obj = (TimedObject) m_timelist[0];
            // Ticks are 100 ns each: an expiry 2.5 s ahead gives 25,000,000 ticks and an interval
            // of 2500 ms. Integer division truncates, so less than 1 ms left is taken as due and
            // gets the 1 ms interval below.
            var diff = obj.Expires.Ticks - DateTime.Now.Ticks;

            if (diff >= TimeSpan.TicksPerMillisecond)
            {
                try
                {
                    m_timer.Interval = (diff/TimeSpan.TicksPerMillisecond);
                }
                catch (Exception globalEx)
                {
                    LOG.WARN("TimedTable has attempted to schedule a zero interval!!! " + obj.Key, globalEx);
                    m_timer.Interval = DEFAULT_TIMEOUT;
                }
            }
            else
            {
                m_timer.Interval = 1; // 1 millisecond when already expired
            }
            m_timer.Start();
        }

        // Times out and removes objects from the cache. We cannot allow it
        // to remove anything with the lock held because
        // the pre and post removal events make callbacks and can deadlock.
        private void OnTimer(Object source, ElapsedEventArgs e)
        {
            var cnt = 0;
            TimedObject p = null;
            object key = null;

            // SyncRoot, the lock that Add and Remove take, guards the list and table here too.
            lock (SyncRoot)
            {
                while (cnt <= m_timelist.Count)
                {
                    p = (TimedObject) m_timelist[0];

                    if (p.Expired)
                    {
                        // Remove it from all the tables
                        m_timelist.Remove(p);
                        m_timedLookup.Remove(p.Key);
                        key = p.Key;
                        // The key is already gone from the table, so there is nothing to ask or
                        // notify.
                        if ((!ContainsKey(key)))
                        {
                            cnt++;
                            continue;
                        }

                        var timeout = 0;

                        //Check to see if we can extend it
                        var timedObject = this[key] as ITimedObject;
                        // Only values implementing ITimedObject are asked. PreRemoval returns the
                        // milliseconds to keep the entry, and zero or less lets it go.
                        if (timedObject != null)
                        {
                            // It implements the interface. We need to drop the lock
                            // so that it can call back safely.
                            Monitor.Exit(SyncRoot);
                            try
                            {
                                // An exception here leaves timeout at 0, so the entry is removed.
                                timeout = timedObject.PreRemoval();
                            }
                            catch (Exception)
                            {
                            }
                            // The table may have changed while the lock was released.
                            Monitor.Enter(SyncRoot);
                        }

                        // Kill it if we can
                        if (timeout <= 0)
                        {
                            Remove(key);

                            if (timedObject != null)
                            {
                                //...and notify it that it's being killed
                                // need to drop the lock again.
                                Monitor.Exit(SyncRoot);
                                try
                                {
                                    // Called after Remove has taken the entry out. Exceptions are
                                    // swallowed so that one failing value does not stop the scan.
                                    timedObject.PostRemoval();
                                }
                                catch (Exception)
                                {
                                }
                                Monitor.Enter(SyncRoot);
                            }
                        }
                        else
                        {
                            // Schedule removal at new timeout
                            // and reset the scanner
                            var newEntry = new TimedObject(key, DateTime.Now.AddMilliseconds(timeout));
                            // The extension counts from now, and cnt is reset so the scan starts
                            // over on the reordered list.
                            m_timelist.Add(newEntry);
                            m_timedLookup.Add(newEntry.Key, newEntry);
                            cnt = 0;
                            continue;
                        }
                    }
                    // Otherwise scan the table until 
                    // nothing is expired
                    cnt++;
                }

                // Re-arms the one-shot timer for the new earliest entry, or stops it when the list
                // is empty.
                UpdateNextTimeout();
            }
        }
    }
}
