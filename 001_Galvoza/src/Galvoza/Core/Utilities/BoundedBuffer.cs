using System;
using System.Collections.Generic;
using System.Threading;

namespace Galvoza.Core.Utilities
{
    # region QueueTimeoutException

    /// <summary>
    /// This is an exception to signify a timeout on our queue.
    /// </summary>
    class QueueTimeoutException : System.Exception
    {
        public QueueTimeoutException() : base("Queue method timed out on wait.")
        {
        }
    }
    #endregion

    /// <summary>
    /// This class implements a bounded queue of objects on top of a FIFO 
    /// queue.  It is designed to control access to a shared queue and is
    /// intended to be used by the Dlo framework internally.  This class is designed to provide mutually
    /// exclusive access to the queue and will work in situations where 
    /// there are two separate threads reading and writing two different
    /// instances of this class, it is the responsibility of the end-user 
    /// to add mutually exclusive access to these instances if necessary.
    /// </summary>
    class BoundedBuffer<T>
    {
        /// <summary>
        /// Producers and consumers both wait on m_queue's monitor. The waiting counters let Enqueue
        /// and Dequeue skip the pulse when nobody on the other side is blocked. There is no timeout
        /// or close, so a waiter blocks until the other side acts.
        /// </summary>
        Queue<T>    m_queue;
        readonly int m_maxBufferSize;
        int m_consumersWaiting;
        int m_producersWaiting;
        
        public BoundedBuffer(int queueLen)
        {
            m_maxBufferSize = queueLen;
            m_queue = new Queue<T>();
        }

        /// <summary>
        ///  This function will enqueue a new object.  The
        ///  function will suspend if the queue is already at
        ///  its maximum capacity.  When there is space available
        ///  again, a writer thread will wake so long as 1 of the
        ///  following conditions is true:
        ///  1) there is a non-full queue available
        ///  2) there are 0 writer threads waiting to execute,
        ///     itself waiting on a non-full queue).
        /// </summary>
        public void Enqueue(T obj)
        {
            lock (m_queue)
            {
                while (m_queue.Count >= m_maxBufferSize)
                {
                    // the model works this way where every time we find
                    // a shortage somewhere, we set up a counter while we 
                    // wait for a long period of time.
                    m_producersWaiting++;
                    Monitor.Wait(m_queue);
                    m_producersWaiting--;
                }

                m_queue.Enqueue(obj);

                // test to see if we need to signal any waiting
                // threads of pending ready queue segments
                if (0 < m_consumersWaiting)
                {
                    // PulseAll rather than Pulse, because a single pulse could wake a waiting
                    // producer instead of a consumer.
                    Monitor.PulseAll(m_queue);
                }
            }        
        }

        /// <summary>
        ///  This function will block until there is an item available
        ///  in the queue to be dequeued.
        /// </summary>
        public T Dequeue()
        {
            lock (m_queue)
            {
                while (m_queue.Count == 0)
                {
                    // the model works this way where every time we find
                    // a shortage somewhere, we set up a counter while we 
                    // wait for a long period of time.
                    m_consumersWaiting++;
                    // Woken threads recheck the count in the loop, since several may wake for one
                    // item.
                    Monitor.Wait(m_queue);
                    m_consumersWaiting--;
                }

                T obj = m_queue.Dequeue();
            
                if (0 < m_producersWaiting)
                {
                    Monitor.PulseAll(m_queue);
                }
            
                return obj;
            }
        }
    }    
}
