using System;
using System.Collections;
using System.Threading;
using CyneTro.Logging;

namespace Galvoza.Core.Utilities {

    /// <summary>
    /// Queue object with an event handle to notify when it gets some data
    /// </summary>
    internal class EventQueue : Queue ,IDisposable {

        /// <summary>
        /// Manual reset, so the event stays signalled while any item remains. It is reset only when
        /// the last item is taken, on Clear, or on Dispose.
        /// </summary>
        private ManualResetEvent m_evQueue = new ManualResetEvent(false) ;

        /// <summary>
        /// How many entries are in the queue
        /// </summary>
        public override int Count {
            get {
                // Locks on SyncRoot like Enqueue and Dequeue, so the count is consistent with
                // their updates.
                lock (SyncRoot) {
                    return base.Count ;
                }
            }
        }

        /// <summary>
        /// Waithandle which gets set when the data is put onto the queue
        /// </summary>
        public WaitHandle       QueueEvent {
            get {
                return m_evQueue ;
            }
        }

        /// <summary>
        /// Put something onto the queue
        /// </summary>
        /// <param name="obj"></param>
        public override void Enqueue(object obj) {

            lock(SyncRoot) {
                // After Dispose, items are dropped silently.
                if ( !m_fIsDisposed ) {
                    base.Enqueue(obj) ;                    
                    m_evQueue.Set() ;
                }
            }
        }

        /// <summary>
        /// Remove an item from the queue
        /// </summary>
        /// <returns></returns>
        public override object Dequeue() {
            // Null is returned when the queue is empty, after Dispose, or when null was enqueued.
            // Callers cannot tell these apart.
            object obj = null ;

            lock ( SyncRoot ) {
                if ( !m_fIsDisposed ) {
                    // Monitor locks are reentrant, so Count can take SyncRoot again here.
                    if ( this.Count > 0 ) {
                        try {
                            obj = base.Dequeue();
                        }
                        catch ( InvalidOperationException ) {
                            obj = null ;
                        }
                        if ( this.Count <= 0 ) {
                            m_evQueue.Reset();
                        }
                    }
                }
            }
            return obj ;
        }


        /// <summary>
        /// Clear all entries on the queue
        /// </summary>
        public override void Clear() {
            lock ( SyncRoot ) {
                if ( !m_fIsDisposed ) {
                    base.Clear() ;
                    m_evQueue.Reset();
                }
            }
        }


        /// <summary>
        /// Perform the disposal of all referenced objects
        /// </summary>
        public void Dispose() {
            InternalDispose(true) ;
        }

        private bool m_fIsDisposed = false ;

        private void InternalDispose(bool disposing) {

            lock ( SyncRoot ) {
                if ( disposing && !m_fIsDisposed ) {
                    m_evQueue.Reset();                
                    // After Close, waiting on QueueEvent throws ObjectDisposedException.
                    m_evQueue.Close() ;
                    m_fIsDisposed = true ;
                }
            }

        }
    }
}
