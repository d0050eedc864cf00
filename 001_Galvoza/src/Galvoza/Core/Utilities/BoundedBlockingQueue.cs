using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace Galvoza.Core.Utilities
{
    /// <summary>
    ///  Bounded Blocking Queue. This class will turn a normal FIFO queue into a
    ///  thread-safe, bounded, FIFO, queue. Threads that attempt to read from the
    ///  queue self regulate, voluntarily suspending themselves if the queue is
    ///  empty. Similarly, threads that attempt to write to the queue will self
    ///  suspend when the queue is full. All interaction with the queue should be
    ///  made through Enqueue() and Dequeue()
    /// </summary>
    internal sealed class BoundedBlockingQueue<T> : ICollection<T>
      where T : class
    {
        /// <summary>
        ///  Array of buffer
        /// </summary>
        private T[] m_aItems;

        /// <summary>
        ///  Current Count of items in queue
        /// </summary>
        private int m_nCount;

        /// <summary>
        ///  Size of the buffer
        /// </summary>
        private int m_nSize;

        /// <summary>
        ///  Pointer to head of queue
        /// </summary>
        private int m_nHead;

        /// <summary>
        ///  Pointer to tail of queue
        /// </summary>
        private int m_nTail;

        /// <summary>
        ///  Object for use with Monitor.
        /// </summary>
        private readonly object m_objSyncRoot;

        /// <summary>
        ///  true when dispose.
        /// </summary>
        private volatile bool m_fDisposed;

        /// <summary>
        ///  Creates a new instance of BoundedBlockingQueue
        /// </summary>
        /// <param name="nSize">
        ///  The size of the buffer.
        /// </param>
        public BoundedBlockingQueue(int nSize)
        {
            // Fixed-size circular buffer: m_nHead is the next slot to read and m_nTail the next to
            // write. The two are equal both when empty and when full, so m_nCount tells the states
            // apart. With size 4, four enqueues from empty wrap m_nTail back to 0, equal to
            // m_nHead, with m_nCount at 4. A size below 1 is rejected because the modulo steps
            // need at least one slot.
            if (nSize < 1)
            {
                throw new ArgumentOutOfRangeException("size must be greater then zero.");
            }
            
            m_objSyncRoot = new object();
            m_nSize       = nSize;
            m_aItems      = new T[nSize];
            m_nCount      = 0;
            m_nHead       = 0;
            m_nTail       = 0;
        }
        
        /// <summary>
        ///  Gets a value that can be used to synchronize access to the queue.
        /// </summary>
        public object SyncRoot
        {
            get { return m_objSyncRoot; }
        }

        /// <summary>
        ///  Gets a value indicating whether the object has been disposed of.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                // Locking here is harmless inside the other locked members because Monitor locks
                // are reentrant on the same thread.
                lock (SyncRoot)
                {
                    return m_fDisposed;
                }
            }
        }
        
        #region Implementation of ICollection

        bool ICollection<T>.IsReadOnly
        {
            get { return false;  }
        }

        /// <summary>
        ///  Gets the number of items in the queue.
        /// </summary>
        int ICollection<T>.Count
        {
            get
            {
                lock(m_objSyncRoot)
                {
                    return m_nCount;
                }
            }
        }

        /// <summary>
        ///  Copies the entire queue to a compatible one-dimensional Array, starting at the
        ///  specified index of the target array.
        /// </summary>
       void ICollection<T>.CopyTo(T[] array, Int32 index)
       {
            // This works on a snapshot from Values, so it throws ObjectDisposedException after
            // Close. The copy reflects the queue only at that moment.
            T[] aValues = Values;
            aValues.CopyTo(array, index);
        }


        #endregion

        #region Implementation of IEnumerable

        /// <summary>
        /// Adds an item to this queue.
        /// </summary>
        /// <remarks>
        /// If the queue is bounded, this function will block until 
        /// there is space available.
        /// </remarks>
        /// <param name="item">The item to be added.</param>
        void ICollection<T>.Add(T item)
        {
            Enqueue(item);
        }

        /// <summary>
        /// Clears this queue.
        /// </summary>
        void ICollection<T>.Clear()
        {
            Clear();
        }

        /// <summary>
        ///  Not Implemented
        /// </summary>
        bool ICollection<T>.Contains(T item)
        {
            throw new NotImplementedException("Not Implemented.");
        }

        /// <summary>
        ///  Not Implemented
        /// </summary>
        bool ICollection<T>.Remove(T item)
        {
            throw new NotImplementedException("Not Implemented.");
        }

        /// <summary>
        ///  Not Implemented
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            throw new NotImplementedException("Not Implemented.");
        }

        /// <summary>
        ///  Not Implemented
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException("Not Implemented.");
        }

        #endregion

        #region Public Methods (Possibly should be part of IQueue)

        /// <summary>
        ///  Gets the values in the queue.
        /// </summary>        
        public T[] Values
        {
            get
            {
                lock (m_objSyncRoot)
                {
                    if (IsDisposed)
                    {
                        throw new ObjectDisposedException("BoundedBlockingQueue");
                    }
                    // Copies oldest first. With size 4, head 3 and count 2, it reads slot 3 and
                    // then slot 0.
                    T[] aValues = new T[m_nCount];
                    int nHead = m_nHead;
                    // loop thru only copying valid references
                    for (int i = 0; i < m_nCount; i++)
                    {
                        aValues[i] = m_aItems[nHead];
                        nHead = (nHead + 1) % m_nSize;
                    }                  
                    return aValues;
                }
            }
        }

        /// <summary>
        ///  Enqueues a new specified item.
        /// </summary>
        /// <param name="value">
        ///  The value to enqueue.
        /// </param>
        /// <remarks>
        ///  Immediately returns if the subject is disposed.
        ///  Blocks until the queue has room for the item.
        /// </remarks>
        public void Enqueue(T value)
        {
            // this function are normally used to the case is a specific queue should not fail.
            // so it waits with no timeout.

            Enqueue(value, Timeout.Infinite);
        }

        /// <summary>
        ///  Enqueues a new specified item.
        /// </summary>
        /// <param name="value">
        ///  The value to enqueue.
        /// </param>
        /// <param name="millisecondsTimeout">
        ///  The timeout value.
        /// </param>
        /// <returns>
        ///  This function returns false if the specified timeout elapsed
        ///  but there were no room in the queue.
        /// </returns>
        /// <remarks>
        ///  Immediately returns if the subject is disposed.
        /// </remarks>
        public bool Enqueue(T value, int millisecondsTimeout)
        {
            lock (m_objSyncRoot)
            {
                // After Close nothing is added. The false return looks the same as a timeout.
                if (IsDisposed)
                {
                    return false;
                }

                // This is a loop, not an if, because another producer woken by the same PulseAll
                // may fill the slot first. Each Wait gets the full timeout again, so the total can
                // exceed it. A timeout of -1 waits forever.
                while (m_nCount == m_nSize)
                {
                    try
                    {
                        if (!Monitor.Wait(m_objSyncRoot, millisecondsTimeout))
                        {
                            // we waited for the full period specified, bail out.
                            return false;
                        }
                    }
                    catch
                    {
                        // If Wait is interrupted, for example by ThreadInterruptedException, this
                        // thread may have absorbed a pulse meant for others. Every waiter is woken
                        // to recheck before the exception propagates.
                        Monitor.PulseAll(m_objSyncRoot);
                        throw;
                    }
                    // Close pulses all waiters, and a producer woken that way must not add.
                    if (IsDisposed)
                    {
                        return false;
                    }
                }

                // put our item into the queue.
                m_aItems[m_nTail] = value;
                m_nTail = (m_nTail + 1) % m_nSize;
                m_nCount++;

                // Signal any waiting threads that we are no longer empty.
                if (m_nCount == 1)
                {
                    // Readers wait only while the queue is empty, so only the change from 0 to 1
                    // item needs a wake. PulseAll is used because producers wait on the same
                    // monitor, and Pulse could wake one of them instead.
                    Monitor.PulseAll(m_objSyncRoot);
                }
            }
            
            return true;
        }

        /// <summary>
        ///  Enqueues a new specified item.
        /// </summary>
        /// <param name="value">
        ///  The value to enqueue.
        /// </param>
        /// <returns>
        ///  This function returns false if there were no room in the queue.
        /// </returns>
        /// <remarks>
        ///  Immediately returns if the subject is disposed.
        /// </remarks>
        public bool TryEnqueue(T value)
        {
            lock (m_objSyncRoot)
            {
                // Never blocks: a full or disposed queue returns false at once.
                if (m_nCount == m_nSize || IsDisposed)
                {
                    return false;
                }

                // put our item into the queue.
                m_aItems[m_nTail] = value;
                m_nTail = (m_nTail + 1) % m_nSize;
                m_nCount++;

                // Signal any waiting threads that we are no longer empty.
                if (m_nCount == 1)
                {
                    Monitor.PulseAll(m_objSyncRoot);
                }
            }
            
            return true;
        }

        /// <summary>
        ///  Dequeues the next item from the queue.
        /// </summary>
        /// <returns>
        ///  Next item in the queue.
        /// </returns>       
        /// <remarks>
        ///  This function will block until there is an item available.
        ///  Immediately returns on disposal.
        /// </remarks>
        public T Dequeue()
        {
            return Dequeue(Timeout.Infinite);
        }

        /// <summary>
        ///  Dequeues the next item from the queue.
        /// </summary>
        /// <param name="millisecondsTimeout">
        ///  The timeout value.
        /// </param>
        /// <returns>
        ///  Next item in the queue, or null if the timeout elapsed.
        /// </returns>       
        /// <remarks>
        ///  This function will block until there is an item available or
        ///  for the timeout period.
        ///  Immediately returns on disposal.
        /// </remarks>
        public T Dequeue(int millisecondsTimeout)
        {
            lock (m_objSyncRoot)
            {
                while (m_nCount == 0)
                {
                    try
                    {
                        // Checked before waiting so that a reader arriving after Close does not
                        // block.
                        if (IsDisposed)
                        {
                            return default(T);
                        }
                        if (!Monitor.Wait(m_objSyncRoot, millisecondsTimeout))
                        {
                            return default(T);
                        }
                    }
                    catch
                    {
                        Monitor.PulseAll(m_objSyncRoot);
                        throw;
                    }
                    if (IsDisposed)
                    {
                        return default(T);
                    }
                }

                // After Close(false) items may remain, but Dequeue still returns null and
                // TryDequeue returns false. Only Peek and TryPeek can still see them.
                if (IsDisposed)
                {
                    return default(T);
                }
                T value = m_aItems[m_nHead];
                // Clearing the slot drops the queue's reference so the removed item can be
                // collected.
                m_aItems[m_nHead] = default(T);

                m_nHead = (m_nHead + 1) % m_nSize;
                m_nCount--;

                // If we were filled, we no longer are, signal any waiting threads.
                if (m_nCount == m_nSize - 1)
                {
                    // Producers wait only while the queue is full, so only the change from full to
                    // size - 1 needs a wake.
                    Monitor.PulseAll(m_objSyncRoot);
                }

                return value;
            }
        }

        /// <summary>
        ///  Attempts to dequeue the next item from the queue.
        /// </summary>
        /// <param name="value">
        ///  Next value in the queue, or null if none are available.
        /// </param>
        /// <returns>
        ///  True if it succeeds, false otherwise.
        /// </returns>
        /// <remarks>
        ///  This function will return immediately if there are no items
        ///  available for dequeuing.
        ///  Immediately returns false of disposal.
        /// </remarks>
        public bool TryDequeue(out T value)
        {
            lock (m_objSyncRoot)
            {
                if (IsDisposed)
                {
                    value = default(T);
                    return false;
                }
                if (m_nCount == 0)
                {
                    value = default(T);
                    return false;
                }

                value = m_aItems[m_nHead];
                m_aItems[m_nHead] = default(T);

                m_nHead = (m_nHead + 1) % m_nSize;
                m_nCount--;

                // If we were filled, we no longer are, signal any waiting threads.
                if (m_nCount == m_nSize - 1)
                {
                    Monitor.PulseAll(m_objSyncRoot);
                }

                return true;
            }
        }
        
        /// <summary>
        ///  Retrieves the head of the queue just like Dequeue, except
        ///  it doesn't actually remove the element from the queue.
        /// </summary>
        /// <returns>
        ///  The value of the first element in the queue.
        /// </returns>
        /// <remarks>
        ///  This function throws an InvalidOperationException if there
        ///  are no items available.
        /// </remarks>
        public T Peek()
        {
            lock (m_objSyncRoot)
            {             
                if (m_nCount == 0)
                {
                    // Unlike Dequeue, this never blocks and does not check disposal.
                    throw new InvalidOperationException("The Queue is empty.");
                }

                return m_aItems[m_nHead];
            }
        }

        /// <summary>
        ///  Attempts to retrieves the head of the queue just like Dequeue, except
        ///  it doesn't actually remove the element from the queue.
        /// </summary>
        /// <param name="value">
        ///  The first element in the queue.
        /// </param>
        /// <returns>
        ///  True if it succeeds, false otherwise.
        /// </returns>
        /// <remarks>
        ///  This function will return immediately if there are no items
        ///  available.
        /// </remarks>
        public bool TryPeek(out T value)
        {
            lock (m_objSyncRoot)
            {
                if (m_nCount == 0)
                {
                    value = default(T);
                    return false;

                }
                else
                {
                    value = m_aItems[m_nHead];
                }
            }
            return true;       
        }

        /// <summary>
        ///  Gets the number of items in the queue.
        /// </summary>
        public int Count
        {
            get
            {
                lock (m_objSyncRoot)
                {
                    return m_nCount;
                }
            }
        }

        /// <summary>
        ///  Clears the queue.
        /// </summary>
        public void Clear()
        {
           lock (m_objSyncRoot)
           {
                // Resetting head and tail to 0 matches an empty buffer, and clearing every slot
                // releases the references. The pulse lets blocked producers see the free room.
                m_nCount = 0;
                m_nHead  = 0;
                m_nTail  = 0;
                for (int i = 0; i < m_aItems.Length; i++)
                {
                    m_aItems[i] = default(T);
                }
                Monitor.PulseAll(m_objSyncRoot);
            }
        }

        /// <summary>
        ///  Disposes the queue.
        /// </summary>
        /// <param name="fClear">
        ///  If true, signifies that the queue should be cleared.
        /// </param>
        /// <remarks>
        ///  Disposal will cause any threads waiting on the queue to
        ///  continue execution.
        /// </remarks>
        public void Close(bool fClear)
        {
            lock (m_objSyncRoot)
            {
                // Repeated calls do nothing.
                if (m_fDisposed)
                {
                    return;
                }
                m_fDisposed = true;
                // Clear already pulses, so only the non-clearing path pulses here. Either way
                // every waiter wakes and sees the disposed flag.
                if (fClear)
                {
                    Clear();
                }
                else
                {
                    Monitor.PulseAll(m_objSyncRoot);
                }
            }
        }

        #endregion
    } // BoundedBlockingQueue
}
