/*
 * Holds the receive side shared by the connection types. A caller registers one handler through
 * StartReceive. A derived class then hands each received buffer either to ProcessData on its own
 * thread or to ProcessDataAsync, which queues it for one worker taken from the shared DATA_POOL,
 * and SendToHandler picks the handler's signature, calls it and releases the buffer. When a
 * derived class sees the link drop it calls CompleteConnection, which raises ConnectionLost at
 * most once and then closes. Closing shuts the receive queue, ending the worker, and raises
 * ReceiveComplete.
 */
using Galvoza.Core.Data;
using Galvoza.Core.Utilities;
using CyneTro.Logging;

using System;
using System.Collections.Generic;
using System.Threading;

namespace Galvoza.Core.DataConn
{
    internal abstract class BaseConn : BaseDisposable
    {
        #region Constants

        public const int DEFAULT_CHUNK_SIZE = 2048;
        public const int RECV_QUEUE_SIZE = 16;
        public const int DATA_TIMEOUT = 10000;
        public const int DEFAULT_RX_BUFFER = 32768;
        public const int DEFAULT_TX_BUFFER = 32768;
        #endregion
        #region Constructor

        protected BaseConn(string connName)
        {
            LOG.INFO("Creating new {0} {1}", this.GetType().Name, connName);

            m_connName = connName;
        }

        #endregion
        #region Fields

        #region Private Fields
        static public int CONNECTION_THREAD_POOL_SIZE = 100;
        /// <summary>
        /// Shared by every connection; it is built once during static initialisation with the value
        /// CONNECTION_THREAD_POOL_SIZE holds then, so assigning that field later does not resize
        /// it.
        /// </summary>
        static public CSThreadPool DATA_POOL
                            = new CSThreadPool("Data Connection Pool", CONNECTION_THREAD_POOL_SIZE);

        /// <summary>
        /// Holds one of RxDataHandler, RxDataHandler2 or RxDataHandler3, as checked by
        /// PrivStartReceive; nothing clears it, so IsReceiving stays true until disposal begins.
        /// </summary>
        private Delegate m_handler;
        private string m_connName;

        private event EventHandler m_rxEndEvent;
        /// <summary>
        /// Guarded by m_objConnLost; makes ConnectionLost a one-time event for each instance.
        /// </summary>
        private bool m_connLostFired = false;
        private event EventHandler m_connLostEvent;
        private object m_objConnLost = new object();

        /// <summary>
        /// Buffers waiting for the async worker, bounded by RECV_QUEUE_SIZE (16 entries); Dispose
        /// closes it, which is how the worker ends.
        /// </summary>
        private BoundedBlockingQueue<RxEntry> m_rxQueue =
                        new BoundedBlockingQueue<RxEntry>(RECV_QUEUE_SIZE);
        /// <summary>
        /// Set by the first ProcessDataAsync call so that only one drain worker is queued for this
        /// connection.
        /// </summary>
        private bool m_fInitRecv = false;

        #endregion
        #region Buffer Allocation
        /// <summary>
        /// Each call allocates a new array of nSize bytes; the receive paths release the buffer
        /// after use, SendToHandler doing so once the handler has seen it.
        /// </summary>
        protected CSDataBuffer AllocateBuffer( int nSize  )
        {
            return new CSDataBuffer( BUFFER_HEAP_TYPE.NONE, new ArraySegment<byte>( new byte[nSize] ) );
        }




        #endregion
        #endregion
        #region Methods

        #region Connection Lost Methods
        /// <summary>
        /// Raises ConnectionLost unless disposal has already begun, then closes; errors from the
        /// event are ignored so the close still happens, and Close does nothing more if the object
        /// is already disposed.
        /// </summary>
        protected void CompleteConnection()
        {
            try
            {
                if ((this.IsDisposing == false) && (this.IsDisposed == false))
                {
                    this.OnConnectionLost();
                }
            }
            catch
            {
            }

            this.Close();
        }

        protected void OnConnectionLost()
        {
            lock (m_objConnLost)
            {
                LOG.INFO("Connection '{0}' has been lost", m_connName);
                // Later calls, for example when both the receive and the send path fail, return
                // here without raising the event again.
                if (m_connLostFired)
                {
                    LOG.INFO("Connection '{0}' lost event has already been fired", m_connName);
                    return;
                }

                try
                {
                    if (m_connLostEvent != null)
                    {
                        m_connLostEvent(this, new EventArgs());
                    }
                }
                catch (Exception ex)
                {
                    LOG.ERROR("Exception when firing connection lost event", ex);
                }
                // Set even when a subscriber threw, so a failing subscriber is not called a second
                // time.
                m_connLostFired = true;
            }
        }

        /// <summary>
        /// Hook called by PrivStartReceive while SyncRoot is held and after the handler is stored;
        /// derived classes start reading here.
        /// </summary>
        protected virtual void SubStartReceive()
        {
            // does nothing by default
        }


        #endregion
        #region Receive / Dispose Methods
        #region Data Processing / Dispose Methods
        protected virtual void ProcessDataAsync(CSDataBuffer data, DateTime utcTimestamp, object remoteObject)
        {
            // The first buffer starts the single worker, which keeps draining the queue, so later
            // buffers are only enqueued and are handed on in arrival order by that one worker.
            if (false == m_fInitRecv)
            {
                m_fInitRecv = true;
                DATA_POOL.QueueUserWorkItem(x => ProcessDataQueue());
            }
            m_rxQueue.Enqueue(new RxEntry(data, utcTimestamp, remoteObject));
        }

        protected void ProcessDataQueue()
        {
            while (true)
            {
                RxEntry rx = m_rxQueue.Dequeue();
                if (rx == null)
                {
                    // Exit thread, Queue has been closed
                    break;
                }

                // Exceptions are swallowed so that one failing buffer does not end the worker for
                // the buffers behind it.
                try
                {
                    ProcessData(rx.Buffer, rx.UtcTimestamp, rx.RemoteObject);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Synchronous path that runs the handler on the caller's thread; ProcessDataQueue also
        /// goes through it, so an override sees buffers from both paths.
        /// </summary>
        protected virtual void ProcessData(CSDataBuffer data, DateTime utcTimestamp, object remoteObject)
        {
            try
            {
                SendToHandler(data, utcTimestamp, remoteObject);
            }
            catch
            {
            }
        }

        protected void SendToHandler( CSDataBuffer data, DateTime utcTimestamp,
                                            object remoteObject )
        {
            try
            {
                // RxDataHandler3 is tried first and gets the buffer object; the other two get the
                // array with its DataOffset and DataLength window, and only RxDataHandler2 also
                // gets the remote object.
                if (m_handler is RxDataHandler3)
                {
                    ((m_handler as RxDataHandler3))
                                    .Invoke( data, utcTimestamp, remoteObject );
                }
                else if (m_handler is RxDataHandler2)
                {
                    ((m_handler as RxDataHandler2))
                                    .Invoke(data.MediaData, data.DataOffset,
                                            data.DataLength, utcTimestamp,
                                            remoteObject);
                }
                else if (m_handler is RxDataHandler)
                {
                    ((m_handler as RxDataHandler))
                                    .Invoke(data.MediaData, data.DataOffset,
                                            data.DataLength, utcTimestamp);
                }
                else
                {
                    LOG.WARN("No registered socket handler for {0} dropping {1} bytes",
                              ConnectionName, data.DataLength);
                }
            }
            catch (Exception ex)
            {
                LOG.WARN("Socket handler for {0} failed: {1}", ConnectionName, ex);
            }
            finally
            {
                // Runs whichever branch ran, including no handler or a throwing one, so each
                // dispatched buffer is released here once.
                data.Release();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                LOG.INFO("Connection {0} is terminating", m_connName);

                try
                {
                    // The queue is closed before ReceiveComplete is raised so the worker's Dequeue
                    // can return null and end; any exception is swallowed so disposal still
                    // reaches the final log.
                    if (m_rxQueue != null)
                    {
                        m_rxQueue.Close( true );
                    }

                    if (m_rxEndEvent != null)
                    {
                        LOG.INFO("Firing RX completion event for connection {0}", m_connName);
                        m_rxEndEvent(this, new EventArgs());
                    }
                }
                catch
                {
                    // To supress exceptions
                }
            }

            LOG.INFO("Connection {0} Disposed", m_connName);
        }

        #endregion

        /// <summary>
        /// Takes the same path as Dispose, so a second call only logs and returns.
        /// </summary>
        public void Close()
        {
            LOG.INFO("Close called on connection {0}", m_connName);
            (this as IDisposable).Dispose();
        }

        public bool IsClosed
        {
            get
            {
                return this.IsDisposed;
            }
        }

        public string ConnectionName
        {
            get { return m_connName; }
        }

        public event EventHandler ReceiveComplete
        {
            add { m_rxEndEvent += value; }
            remove { m_rxEndEvent -= value; }
        }

        public event EventHandler ConnectionLost
        {
            add
            {
                m_connLostEvent += value;
            }
            remove { m_connLostEvent -= value; }

        }
        #region Receiving Methods / Properties
        public bool IsReceiving
        {
            get
            {
                // False before StartReceive, and false again from the moment disposal begins.
                return ((m_handler != null) && (!IsDisposed) && (!IsDisposing));
            }
        }

        public void StartReceive(RxDataHandler handler)
        {
            PrivStartReceive( handler );
        }

        public void StartReceive(RxDataHandler2 handler)
        {
            PrivStartReceive( handler );
        }

        public void StartReceive(RxDataHandler3 handler)
        {
            PrivStartReceive( handler );
        }

        /// <summary>
        /// All three StartReceive overloads funnel here; the type check, the disposal check and the
        /// already-started check all throw, so a connection accepts one handler for its lifetime.
        /// </summary>
        private void PrivStartReceive( Delegate handler )
        {
            if (handler == null)
            {
                throw (new ArgumentNullException());
            }
            if (!(handler is RxDataHandler) &&
                !(handler is RxDataHandler2) &&
                !(handler is RxDataHandler3))
            {
                throw (new ArgumentException("Invalid handler delgate specified"));
            }

            using (TimedLock.Lock(SyncRoot))
            {
                this.CheckDisposed();

                if (this.IsReceiving == true)
                {
                    LOG.ERROR("Connection {0} Receive already been started", m_connName);
                    throw (new InvalidOperationException("Receive has already been started"));
                }

                LOG.INFO("Connection {0} is starting", m_connName);
                m_handler = handler;
                SubStartReceive();
            }
        }
        #endregion
        #region Socket Info

        /// <summary>
        /// Fixed defaults with setters that throw; SockConn overrides both to read and write the
        /// socket's own buffer options.
        /// </summary>
        public virtual int TxBufferLength
        {
            get { return (DEFAULT_TX_BUFFER); }
            set { throw new NotSupportedException(); }
        }

        public virtual int RxBufferLength
        {
            get { return (DEFAULT_RX_BUFFER); }
            set { throw new NotSupportedException(); }
        }
        #endregion
        #region Send Methods

        /// <summary>
        /// False here, matching the Send overloads that throw NotSupportedException unless a
        /// derived class overrides them.
        /// </summary>
        public virtual bool CanSend
        {
            get
            {
                return false;
            }
        }

        public virtual bool Send(byte[] buffer, int offset, int count, int nTimeout)
        {
            throw new NotSupportedException();
        }

        public virtual bool Send(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends the whole array through the three-argument overload, so it fails the same way when
        /// that overload is not overridden.
        /// </summary>
        public bool Send(byte[] buffer)
        {
            return (Send(buffer, 0, buffer.Length));
        }

        #endregion

        /// <summary>
        /// Gives the type's full name followed by the connection name in brackets, e.g. a SockConn
        /// named rx1 prints Galvoza.Core.DataConn.SockConn[rx1].
        /// </summary>
        public override string ToString()
        {
            return (String.Format("{0}[{1}]",
                                               base.ToString(),
                                               m_connName));
        }
        #endregion
        #endregion




        #region Protected Classes
        /// <summary>
        /// One queued receive: the buffer, its arrival time and the sender object, as passed to
        /// ProcessDataAsync.
        /// </summary>
        protected sealed class RxEntry
        {
            public readonly CSDataBuffer Buffer;
            public readonly DateTime UtcTimestamp;
            public readonly object RemoteObject;

            public RxEntry( CSDataBuffer Buffer, DateTime utcTimestamp,
                                    object remoteObject )
            {
                this.Buffer = Buffer;
                this.UtcTimestamp = utcTimestamp;
                this.RemoteObject = remoteObject;
            }
        }

        /// <summary>
        /// One queued send used by SockConn: a window into a caller's array plus its destination in
        /// RemoteObject; the array reference itself is stored, not copied.
        /// </summary>
        protected sealed class DataEntry
        {
            public readonly byte[] Buffer;
            public readonly int Offset;
            public readonly int Count;
            public readonly DateTime UtcTimestamp;
            public readonly object RemoteObject;

            public DataEntry(byte[] buffer, int offset, int count,
                                DateTime utcTimestamp, object remoteObject)
            {
                this.Buffer = buffer;
                this.Offset = offset;
                this.Count = count;
                this.UtcTimestamp = utcTimestamp;
                this.RemoteObject = remoteObject;
            }

        }

        #endregion
    }
}
