using System;
using System.Collections.Generic;
using System.Threading;

namespace Galvoza.Core.Utilities
{
    /// <summary>
    ///  Shared Queue for multi-thread scenarios
    /// </summary>
    internal class BlockingTQueue<T> where T : class
    {
        private Queue<T> q = new Queue<T>();
        private bool m_fOpen = true;

       /// <summary>
       /// Synchronization Root
       /// </summary>
        public object SyncRoot
        {
            get { return this.q; }
        }

       /// <summary>
       /// Queue Open/Closed Indicator
       /// </summary>
       public bool IsClosed
       {
           get { return !m_fOpen; }
       }

	   ~BlockingTQueue()  
	   {
		   Close();
	   }

       /// <summary>
       /// Open Queue
       /// </summary>
       public void Open()
       {
           lock (this.q)
           {
               if( !m_fOpen ) m_fOpen = true;
           }
       }

       /// <summary>
       /// Close Queue
       /// </summary>
       public void Close()
       {
           // Close empties the queue and wakes every waiting reader. Each one sees the queue
           // closed and returns null.
           lock (this.q)
           {
               if( m_fOpen )
               {
                   m_fOpen = false;
                   Clear();
                   Monitor.PulseAll(this.q);
               }
           }
       }

       /// <summary>
       /// Enqueue requested element
       /// </summary>
       /// <param name="element">Element to enqueue</param>
        public void  Enqueue(T element)
        {
            // Add requested element to the queue
            lock (this.q)
            {
                q.Enqueue(element);
                // One pulse per item wakes at most one reader, which matches the one item added.
                Monitor.Pulse(this.q);
            }
        }

       /// <summary>
       /// Dequeue requested element
       /// </summary>
       /// <param name="nTimeoutMS">Timeout (in MS)</param>
       /// <returns>Object (or null on wait Timeout)</returns>
        public T Dequeue(int nTimeoutMS)
        {
            // Returns null on timeout or when closed. An nTimeoutMS of Timeout.Infinite waits forever. A finite
            // timeout restarts on every wakeup that finds the queue still empty.
            T element;
            // Extract next element available
            lock (this.q)
            {
                // Wait until the queue has one (if none)
                while ( m_fOpen && (q.Count == 0) ) 
				{
                    if (!Monitor.Wait(this.q, nTimeoutMS))
                        return null;
                }
                if( m_fOpen ) element = q.Dequeue();
                else          element = null;
            }

            return element;
        }

       /// <summary>
       /// Dequeue requested element
       /// </summary>
       /// <returns>Extracted element (null on timeout)</returns>
        public T Dequeue()
        {
            // This returns only with an item or after Close.
            return Dequeue(Timeout.Infinite);
        }

       /// <summary>
       /// Clear all elements
       /// </summary>
        public void Clear()
        {
            // Pop all elements to clear the queue
            lock (this.q)
            {
                q.Clear();
            }
        }

    } // BlockingTQueue
}
