/*
 * Runs a connection over a Socket on top of BaseConn. Receiving is a chain of asynchronous
 * receive-from calls with one outstanding at a time: each completion hands the filled buffer to
 * ProcessData, or to ProcessDataAsync with UseRecvThread, and then posts the next read, while a
 * zero-byte read or a socket error ends in CompleteConnection. Sending drains a queue of DataEntry
 * records with one send in flight: SendDataTo enqueues, StartSocketSend posts a send if none is
 * running, and each completion finishes partial sends before taking the next entry. Dispose stops
 * sending, shuts down and closes an owned socket, then lets BaseConn close the receive side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Galvoza.Core.Data;
using Galvoza.Core.Utilities;
using CyneTro.Logging;

namespace Galvoza.Core.DataConn
{
    internal class SockConn : BaseConn
    {
        #region Constants

        protected const int DEFAULT_MTU_SIZE = 2048;
        protected const int SOCKET_SEND_TIMEOUT = 10000;
        /// <summary>
        /// Number of DataEntry records m_sendQ holds before SendDataTo has to wait or fail.
        /// </summary>
        private const int DEFAULT_SEND_Q_SIZE = 16;

        // for udp socket sendto mtu limit is 65535.
        // this has been set as default for udp sockets receiving
        private const int MAX_DATA_BUFFER = 65536;

        #endregion
        #region Constructors

        public SockConn(Socket sock, bool ownsSocket, String connName)
            : this(sock, ownsSocket, connName, DEFAULT_TX_BUFFER,
                        DEFAULT_RX_BUFFER)
        {
        }

        public SockConn(Socket sock, bool ownsSocket, String connName,
                            int txBuffer, int rxBuffer)
            : base(connName)
        {
            if (sock == null)
            {
                throw (new ArgumentNullException());
            }

            LOG.INFO("Creating SockConn: {0} ownsSocket={1}", connName, ownsSocket );

            // Must come before the buffer-size assignments below, because their setters reach the
            // socket through the Socket property, which returns this field.
            m_socket = sock;
            // When false, Dispose leaves the socket open and only drops its reference.
            m_ownsSocket = ownsSocket;
            this.TxBufferLength = txBuffer;
            this.RxBufferLength = rxBuffer;
            m_sendQ = new BoundedBlockingQueue<DataEntry>(DEFAULT_SEND_Q_SIZE);

            m_readCallback = new AsyncCallback(OnSocketData);
            m_sendCallback = new AsyncCallback(OnSendCallback);
        }

        /// <summary>
        /// Starts with no socket and no send queue; a derived class supplies the socket later
        /// through the Socket setter, which accepts a socket only once.
        /// </summary>
        protected SockConn(String connName)
            : base(connName)
        {
            m_readCallback = new AsyncCallback(OnSocketData);
            m_sendCallback = new AsyncCallback(OnSendCallback);
        }

        #endregion
        #region Fields

        protected Socket m_socket;
        protected BoundedBlockingQueue<DataEntry> m_sendQ;
        private bool m_ownsSocket = true;
        /// <summary>
        /// Cleared by DisableSocketSend; once it is false, SendDataTo and StartSocketSend refuse
        /// further data.
        /// </summary>
        private volatile bool m_fSendEnabled = true;
        protected bool m_fRecvThread = false;
        /// <summary>
        /// Read through BufferSize to size each receive buffer; 2048 by default.
        /// </summary>
        private int m_nMtuSize = DEFAULT_MTU_SIZE;
        private object m_objSendLock = new Object();

        private AsyncCallback m_readCallback;
        private AsyncCallback m_sendCallback;

        /// <summary>
        /// This field and the four after it describe the one send in flight: the caller's array,
        /// the window being sent, the bytes sent so far and the destination.
        /// </summary>
        private byte[] m_abSocketBuffer;
        private int m_nBufferOffset;
        private int m_nBufferLen;
        private int m_nDataSent;
        private EndPoint m_destAddr;
        private IAsyncResult m_pending;
        /// <summary>
        /// True from when a send is posted until its last bytes complete; it keeps a second send
        /// from starting alongside.
        /// </summary>
        private bool m_fSendInProgress;

        #endregion
        #region Methods
        #region Init / Helper methods
        /// <summary>
        /// False once the socket reference is dropped or disposal begins; the receive callbacks
        /// check it before touching the socket.
        /// </summary>
        protected bool IsAvailable
        {
            get
            {
                return ((m_socket != null) && (!IsDisposed) && (!IsDisposing));
            }
        }

        private void BeginAsyncSocketRx()
        {

            CSDataBuffer dataBuff = null;
            try
            {

                if (this.IsAvailable == false)
                {
                    return;
                }

                // To find out who sent the bytes in Receive From
                EndPoint fromAddr = new IPEndPoint(IPAddress.Any, 0);

                // Capped at MAX_DATA_BUFFER, so an MtuSize of 100000 still gives 65536-byte reads,
                // while the default 2048 is used as is.
                int nSize = this.BufferSize;
                if( nSize > MAX_DATA_BUFFER )
                {
                    nSize = MAX_DATA_BUFFER ;
                }


                // The buffer travels as the async state, so OnSocketData gets it back and owns its
                // release from then on.
                dataBuff = AllocateBuffer( nSize );

                // Start an asynchronous receive operation.
                m_socket.BeginReceiveFrom(
                                dataBuff.MediaData,
                                dataBuff.DataOffset,
                                dataBuff.BufferLength,
                                SocketFlags.None,
                                ref fromAddr,
                                m_readCallback,
                                dataBuff);

            }
            catch
            {
                // A failed post releases the buffer here, since no callback will, and treats the
                // connection as lost.
                if( dataBuff != null )
                {
                    dataBuff.Release();
                }

                this.CompleteConnection();
            }
        }

        private void HandleSocketData( CSDataBuffer data, EndPoint ep )
        {
            try
            {
                // UseRecvThread chooses between queueing to BaseConn's worker and running the
                // handler on this completion thread.
                if (m_fRecvThread == true)
                {
                    ProcessDataAsync(data, DateTime.UtcNow, ep);
                }
                else
                {
                    ProcessData(data, DateTime.UtcNow, ep);
                }
            }
            catch (Exception ex)
            {
                LOG.WARN("Exception in ProcessData", ex);
            }
        }

        /// <summary>
        /// Completion for each read: on data it dispatches the buffer and then posts the next read,
        /// so at most one read is outstanding; every exit before dispatch releases the buffer.
        /// </summary>
        private void OnSocketData( IAsyncResult ar )
        {
            // Size of buffer
            int nSize = 0;

            // From Addr must be used for each read
            EndPoint fromAddr = new NetNode();

            // Extract the socket buffer
            CSDataBuffer dataBuff =
                    (CSDataBuffer)ar.AsyncState;

            try
            {
                // Disposal has begun or the socket was dropped, so the read is abandoned without
                // posting another, which ends the chain.
                if (this.IsAvailable == false)
                {
                    if (dataBuff != null)
                    {
                        dataBuff.Release();
                    }
                    return;
                }

                nSize = m_socket.EndReceiveFrom(ar, ref fromAddr);



                // A zero-byte read is taken as the peer closing, and no read is posted after this.
                if (nSize == 0)
                {
                    LOG.INFO("Socket for connection '{0}' has be remotely closed",
                                ConnectionName);
                    if (dataBuff != null)
                    {
                        dataBuff.Release();
                    }

                    this.CompleteConnection();

                    // If the remote TCP end closes, then no data
                    // will ever come across the socket/
                    return;
                }

                // Sets how much of the buffer the handler sees, e.g. a 1500-byte datagram in a
                // 2048-byte buffer gives DataLength 1500.
                dataBuff.DataLength = nSize;

                // To set the correct remote address from
                // the ones we initialise it with
                if ((fromAddr as IPEndPoint).Address.ToString() ==
                                IPAddress.Any.ToString())
                {
                    // In that case the socket's connected peer stands in for the sender.
                    fromAddr = m_socket.RemoteEndPoint;
                }

                // Send to handlers
                HandleSocketData(dataBuff, fromAddr);
            }
            catch
            {
                if (dataBuff != null)
                {
                    dataBuff.Release();
                }

                this.CompleteConnection();

                return;
            }


            // Queue await for more data
            this.BeginAsyncSocketRx();
        }
        #endregion
        #region SetSocket Methods
        /// <summary>
        /// The getter throws ObjectDisposedException once disposal begins, and so do the socket
        /// option properties built on it; the setter accepts a socket only while none is set.
        /// </summary>
        protected Socket Socket
        {
            get
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    this.CheckDisposed();

                    return m_socket;
                }
            }
            set
            {
                if (value == null)
                {
                    throw (new ArgumentNullException());
                }

                using (TimedLock.Lock(SyncRoot))
                {
                    this.CheckDisposed();

                    if (m_socket != null)
                    {
                        LOG.ERROR("Socket has already been set for connection {0}",
                                    this.ConnectionName);
                        throw (new InvalidOperationException("Socket has already been set"));
                    }

                    LOG.INFO("Setting socket for connection {0}",
                                this.ConnectionName);

                    m_socket = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Called by BaseConn.PrivStartReceive under SyncRoot; posts the first read of the receive
        /// chain.
        /// </summary>
        protected override void SubStartReceive()
        {
            if (m_socket == null)
            {
                throw (new InvalidOperationException("Cannot start as no socket has been set"));
            }


            BeginAsyncSocketRx();
        }

        protected virtual int BufferSize
        {
            get { return MtuSize; }
        }

        /// <summary>
        /// The base version only stops sending; Dispose runs it first, before Shutdown and Close.
        /// </summary>
        protected virtual void CleanUpSocket()
        {
            /// Derivations should impliment this to close their sockets
            DisableSocketSend();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Explicit dispose: an owned socket is cleaned up, shut down and closed, each step
                // in its own try so that one failure does not skip the next.
                if (disposing == true)
                {
                    if (m_ownsSocket == true)
                    {
                        if (m_socket != null)
                        {
                            try
                            {
                                this.CleanUpSocket();
                            }
                            catch
                            {
                            }

                            #region shutdown/close socket
                            try
                            {
                                m_socket.Shutdown(SocketShutdown.Both);
                            }
                            catch
                            {
                            }

                            try
                            {
                                m_socket.Close();
                            }
                            catch
                            {
                            }
                            #endregion
                        }
                    }
                    // The reference is dropped even when the socket is not owned, which makes
                    // IsAvailable false and lets OnSendCallback return early.
                    m_socket = null;
                }
                else
                {
                    #region close socket
                    try
                    {
                        if (m_socket != null)
                        {
                            m_socket.Close();
                            m_socket = null;
                        }
                    }
                    catch
                    {
                    }
                    #endregion
                }
            }
            finally
            {
                // Placed in finally so that BaseConn still closes the receive queue and raises
                // ReceiveComplete whatever happened above.
                base.Dispose(disposing);
            }
        }
        #endregion

        #region SendTo Helpers
        /// <summary>
        /// Send data to specified end point
        /// </summary>
        /// <param name="buffer">Data to be sent</param>
        /// <param name="offset">Offset into buffer to start send</param>
        /// <param name="count">number of bytes to send from buffer</param>
        /// <param name="dest">Target end pint to which data is send. If <b>null</b> then target is
        /// selected as default remote end point for socket</param>
        /// <param name="timeout">Maximum time to wait in ms for send queue to
        /// become non full. If <b>0</b> then do not wait.</param>
        /// <returns>Returns true on successful send or false otherwise</returns>
        protected bool SendDataTo(Byte[] buffer, int offset, int count,
                                        EndPoint dest, int timeout)
        {
            this.CheckDisposed();

            if (dest == null)
            {
                // the connected socket's remote end point; none means there is nowhere to send
                dest = this.RemoteAddr;
                if (dest == null)
                {
                    return (false);
                }
            }

            // The entry keeps a reference to the caller's array, so its bytes must stay unchanged
            // until the send completes.
            DataEntry dataEntry = new DataEntry(buffer, offset, count,
                                                DateTime.UtcNow, dest);
            if (!m_fSendEnabled)
            {
                return (false);
            }

            // Zero means one try without waiting; any other value is passed to Enqueue as the
            // wait.
            if (timeout == 0)
            {
                if (!m_sendQ.TryEnqueue(dataEntry))
                {
                    // for per packet failed enqueue a debug log
                    LOG.DEBUG("Socket write buffer full for {0} to address {1} cannot send data",
                                        this.ConnectionName, dest);
                    return (false);
                }

            }
            else
            {
                if (!m_sendQ.Enqueue(dataEntry, timeout))
                {
                    // for per packet failed enqueue a debug log
                    LOG.DEBUG("Socket write buffer full for {0} to address {1} cannot send data",
                                        this.ConnectionName, dest);
                    return (false);
                }
            }

            // Returning true means the data was queued, not that it was sent; if a send is already
            // running, its completion will take this entry.
            StartSocketSend();

            return (true);
        }

        /// <summary>
        /// Starts at most one send: with one in flight it reports success and leaves the queue to
        /// ProcessSocketData, otherwise it dequeues the next entry, records it in the send fields
        /// and posts BeginSendTo.
        /// </summary>
        private bool StartSocketSend()
        {
            lock (m_objSendLock)
            {
                if (!m_fSendEnabled) return (false);

                if (m_fSendInProgress)
                {
                    return (true);
                }

                DataEntry dataEntry;
                if (!m_sendQ.TryDequeue(out dataEntry))
                {
                    // no data to send
                    return (false);
                }

                m_abSocketBuffer = dataEntry.Buffer;
                m_nBufferOffset = dataEntry.Offset;
                m_nBufferLen = dataEntry.Count;
                m_destAddr = dataEntry.RemoteObject as EndPoint;
                m_nDataSent = 0;
                m_fSendInProgress = true;

                try
                {
                    m_pending = m_socket.BeginSendTo(m_abSocketBuffer,
                                                        m_nBufferOffset,
                                                        m_nBufferLen, SocketFlags.None,
                                                        m_destAddr, m_sendCallback, null);

                }
                catch
                {
                    // nothing is in flight, so the next send may post again
                    m_fSendInProgress = false;
                    throw;
                }
            }

            return (true);
        }

        /// <summary>
        /// Send completion: a short send re-posts the remainder, e.g. 5000 bytes with 3000 sent
        /// goes again from offset+3000 for 2000 bytes, while a full send clears the in-progress
        /// flag and pulls the next entry.
        /// </summary>
        private void ProcessSocketData(int nSent)
        {
            m_nDataSent += nSent;
            // With sending disabled a partial send is not continued; the else branch clears the
            // flag and StartSocketSend then declines.
            if ((m_nDataSent != m_nBufferLen) && (m_fSendEnabled))
            {
                try
                {
                    m_socket.BeginSendTo(m_abSocketBuffer,
                                            m_nBufferOffset + m_nDataSent,
                                            m_nBufferLen - m_nDataSent,
                                            SocketFlags.None,
                                            m_destAddr,
                                            m_sendCallback,
                                            null);
                }
                catch
                {
                    this.CompleteConnection();
                }
            }
            else
            {
                lock (m_objSendLock)
                {
                    m_fSendInProgress = false;
                    // Called while m_objSendLock is held; the lock is re-entrant, so
                    // StartSocketSend taking it again does not deadlock.
                    StartSocketSend();
                }
            }
        }

        private void DisableSocketSend()
        {
            lock (m_objSendLock)
            {
                m_fSendEnabled = false;
                m_fSendInProgress = false;
                // Runs under the send lock so that no send can start between the flag change and
                // the queue close.
                m_sendQ.Close(true);
            }
        }

        private void OnSendCallback(IAsyncResult ar)
        {
            try
            {
                // After Dispose drops the socket, late completions end here without touching it.
                if (m_socket == null)
                {
                    return;
                }
                int nSent = m_socket.EndSendTo(ar);
                ProcessSocketData(nSent);
            }
            catch
            {
                try
                {
                    // Any failure while ending or continuing a send counts as a lost connection;
                    // the nested try keeps that from escaping the callback.
                    this.CompleteConnection();
                }
                catch
                {
                }
            }
        }
        #endregion

        #region Public Methods
        public virtual Type RemoteObjectType
        {
            get { return (typeof(EndPoint)); }
        }

        #region Socket Info Properties
        public override int TxBufferLength
        {
            get
            {
                // Reads the socket's send buffer option through the Socket property, so it throws
                // once disposal has begun.
                return ((int)this.Socket.GetSocketOption(
                            SocketOptionLevel.Socket,
                            SocketOptionName.SendBuffer));
            }
            set
            {
                this.Socket.SetSocketOption(
                            SocketOptionLevel.Socket,
                            SocketOptionName.SendBuffer, value);
            }
        }

        public override int RxBufferLength
        {
            get
            {
                return ((int)this.Socket.GetSocketOption(
                            SocketOptionLevel.Socket,
                            SocketOptionName.ReceiveBuffer));
            }
            set
            {
                this.Socket.SetSocketOption(
                            SocketOptionLevel.Socket,
                            SocketOptionName.ReceiveBuffer, value);
            }
        }

        /// <summary>
        /// A socket option in milliseconds; it applies to blocking receives, not to the
        /// asynchronous reads this class posts.
        /// </summary>
        public int SocketReceiveTimeout
        {
            get
            {
                return ((int)this.Socket.GetSocketOption(
                            SocketOptionLevel.Socket,
                            SocketOptionName.ReceiveTimeout));
            }
            set
            {
                this.Socket.SetSocketOption(
                            SocketOptionLevel.Socket,
                            SocketOptionName.ReceiveTimeout, value);
            }
        }

        /// <summary>
        /// Read for every received buffer: true routes it through ProcessDataAsync and BaseConn's
        /// worker, false runs the handler on the completion thread.
        /// </summary>
        public bool UseRecvThread
        {
            get { return m_fRecvThread; }
            set { m_fRecvThread = value; }
        }

        public int MtuSize
        {
            get { return (m_nMtuSize); }
            set
            {
                // Refused while IsReceiving is true, which lasts from StartReceive until disposal
                // begins.
                if (this.IsReceiving)
                {
                    throw (new InvalidOperationException("Cannot change MCU whilst receiving!"));
                }
                m_nMtuSize = value;
            }
        }
        #endregion


        #region Send Method
        public override bool CanSend
        {
            get
            {
                // Also requires the socket to have a local end point, that is, to be bound or
                // connected.
                return (((IsDisposed == false) && (IsDisposing == false)) &&
                        (m_socket != null) && (m_socket.LocalEndPoint != null));
            }
        }

        public override bool Send( byte[] buffer, int offset, int count, int nTimeout )
        {
            this.CheckDisposed();
            // A null destination makes SendDataTo use the connected remote address, and return
            // false if there is none.
            return (SendDataTo(buffer, offset, count, null, nTimeout));
        }

        public override bool Send(byte[] buffer, int offset, int count)
        {
            this.CheckDisposed();
            return (SendDataTo(buffer, offset, count, null, SOCKET_SEND_TIMEOUT));
        }

        public virtual bool SendTo(byte[] buffer, int offset, int count, EndPoint dest, int nTimeout)
        {
            this.CheckDisposed();
            return (SendDataTo(buffer, offset, count, dest, nTimeout));
        }

        public virtual bool SendTo(byte[] buffer, int offset, int count, EndPoint dest)
        {
            this.CheckDisposed();

            // Waits up to SOCKET_SEND_TIMEOUT, 10000 ms, for room in the send queue.
            return (SendDataTo(buffer, offset, count, dest, SOCKET_SEND_TIMEOUT));
        }

        public bool SendTo(byte[] buffer, EndPoint dest)
        {
            return (SendTo(buffer, 0, buffer.Length, dest));
        }

        #endregion

        #region Address Properties
        /// <summary>
        /// Null when no socket has been set; throws ObjectDisposedException once disposal has
        /// begun.
        /// </summary>
        public EndPoint LocalAddr
        {
            get
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    this.CheckDisposed();
                    if (m_socket != null)
                    {
                        return (m_socket.LocalEndPoint);
                    }
                }
                return (null);
            }
        }

        public virtual EndPoint RemoteAddr
        {
            get
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    this.CheckDisposed();

                    if (m_socket != null)
                    {
                        try
                        {
                            // Catching SocketException makes a failed lookup read as no remote
                            // address, which SendDataTo treats as nowhere to send.
                            return (m_socket.RemoteEndPoint);
                        }
                        catch ( SocketException )
                        {
                            return (null);
                        }
                    }
                }
                return (null);
            }
        }
        #endregion
        #endregion
    }
}
