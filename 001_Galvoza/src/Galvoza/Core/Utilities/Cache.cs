using System;
using System.Collections;

namespace Galvoza.Core.Utilities
{
    /// <summary>
    /// Thread-safe caching class that can remove cache items based on a configurable
    /// event.
    /// </summary>
    sealed class Cache
    {
        /// <summary>
        /// Event to fire when a cache object is removed.
        /// </summary>
        private event ObjectRemovedCallback m_event;
        
        /// <summary>
        /// Hashtable used to hold our cache data
        /// </summary>
        private Hashtable m_table = new Hashtable();
        /// <summary>
        /// If our table gets bigger than this size, we remove the oldest
        /// item.
        /// </summary>
        private int m_maxSize = 32;

        private object m_lock = new object();

        /// <summary>
        /// Default bound of 32 entries. The table holds max + 1 entries for the moment before
        /// RemoveOldest trims it.
        /// </summary>
        public Cache()
        {
        }

        public Cache(int max)
        {
            m_maxSize = max;
        }

        /// <summary>
        /// Least-recently-used eviction: a linear scan for the smallest AccessTime, costing O(n) on
        /// each insert that overflows. Entries with equal times, which DateTime.Now's coarse
        /// resolution makes likely, are picked in Hashtable order, and that order is unspecified.
        /// </summary>
        private void RemoveOldest()
        {
            CacheEntry oldest = null;
            DateTime oldestTime = DateTime.MaxValue;

            lock(SyncRoot)
            {
                foreach(CacheEntry entry in m_table.Values)
                {
                    if (entry.AccessTime < oldestTime)
                    {
                        oldestTime = entry.AccessTime;
                        oldest = entry;
                    }
                }
            
                if (oldest == null)
                {
                    // Reached when there is no entry to scan.
                    throw new ApplicationException("Could not remove oldest cache entry");
                }

                m_table.Remove(oldest.Key);

                // notify if needed
                if (m_event != null)
                {
                    // The handler runs while the cache lock is held, so a slow handler blocks
                    // every other cache call. Calls back into the cache from that thread still
                    // work because the lock is reentrant. Only evictions raise this event; Remove
                    // does not.
                    m_event(this, oldest.Key, oldest.Data);
                }
            }
        }

        /// <summary>
        /// Add or remove item events as-needed to the Cache.  This 
        /// object uses the lock statement to ensure thread-safety, so
        /// it is assumed that the input event is as well!
        /// </summary>
        public event ObjectRemovedCallback OnObjectRemoved
        {
            add
            {
                lock(SyncRoot)
                {
                    m_event += value;
                }
            }

            remove
            {
                lock(SyncRoot)
                {
                    m_event -= value;
                }
            }
        }

        public object this[object key]
        {
            get
            {
                // A null result means either no entry or a stored null value. Reads refresh
                // AccessTime, which makes eviction least-recently-used rather than
                // oldest-inserted.
                CacheEntry entry;

                lock(SyncRoot)
                {
                    entry = (CacheEntry)m_table[key];
                    if (entry != null)
                    {
                        entry.AccessTime = DateTime.Now;
                        return entry.Data;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            set
            {
                lock(SyncRoot)
                {
                    // Overwrites any existing entry and resets its access time.
                    m_table[key] = new CacheEntry(key,value);

                    // remove oldest cache entry if too many items cached!
                    if (this.Count > m_maxSize)
                    {
                        RemoveOldest();
                    }
                }
            }
        }

        public void Remove(object key)
        {
            lock(SyncRoot)
            {
                m_table.Remove(key);
            }
        }

        public bool Contains(object key)
        {
            return m_table.Contains(key);
        }

        public void Clear()
        {
            lock(SyncRoot)
            {
                m_table.Clear();
            }
        }

        public void Add(object key, object value)
        {
            bool added = false;

            lock(SyncRoot)
            {
                try
                {
                    // Hashtable.Add throws ArgumentException for a duplicate key. The added flag
                    // then skips eviction, and the exception propagates.
                    m_table.Add(key, new CacheEntry(key,value));
                    added = true;
                }
                finally
                {
                    if (added)
                    {
                        if (this.Count > m_maxSize)
                        {
                            RemoveOldest();
                        }
                    }
                }
            }
        }

        public int Count
        {
            get
            {
                lock(SyncRoot)
                {
                    return m_table.Count;
                }
            }
        }

        public object SyncRoot
        {
            get
            {
                return m_lock;
            }
        }

        /// <summary>
        /// Simple storage class for Cache entries.  Maintains last access time
        /// as well as acutal cached object itself.
        /// </summary>
        private sealed class CacheEntry
        {
            private object m_data;
            private DateTime m_lastAccessed;
            private object m_key;

            public CacheEntry(object key, object data)
            {
                m_data = data;
                m_lastAccessed = DateTime.Now;
                m_key = key;
            }

            public object Data
            {
                get
                {
                    return m_data;
                }
            }

            public object Key
            {
                get
                {
                    return m_key;
                }
            }

            public DateTime AccessTime
            {
                get
                {
                    return m_lastAccessed;
                }
                set
                {
                    m_lastAccessed = value;
                }
            }
        }
    } // class Cache
}
