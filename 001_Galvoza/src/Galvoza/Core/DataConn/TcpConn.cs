using System;
using System.Net.Sockets;
using System.Threading;
using CyneTro.Logging;
using System.Net.NetworkInformation;

using Galvoza.Core;
using Galvoza.Core.Utilities;

namespace Galvoza.Core.DataConn
{
    /// <summary>
    /// TCP connection class
    /// </summary>
    class TcpConn : IpConn
    {
        /// <summary>
        /// The connect wait in EndConnect gives up after this many milliseconds, so a synchronous
        /// Connect blocks for at most about 4 s plus the time spent pinging.
        /// </summary>
        private const int CONNECT_TIMEOUT = 4000; // ms
        /// <summary>
        /// This is the timeout for each ping in milliseconds. BeginConnect may ping twice, so it
        /// can spend up to about 2 s before the connect even starts.
        /// </summary>
        private const int DEFAULT_PING_TIMEOUT = 1000;
        /// <summary>
        /// This is the capacity of the outgoing queue. It is kept small because a stream connection
        /// is expected to drain steadily.
        /// </summary>
        private const int TCP_SEND_Q_SIZE = 5;

        /// <summary>
        /// This one-byte buffer is shared by all instances. It is only ever sent with a count of
        /// zero, so its contents are never read or written.
        /// </summary>
        private static byte[] sm_abTemp = new byte[1];

        /// <summary>
        /// This is non-null only between BeginConnect and EndConnect, and IsConnecting is derived
        /// from it. It is cleared on both success and failure so that a later connect can start.
        /// </summary>
        private IAsyncResult m_pending;

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connName"></param>
        public TcpConn(string connName)
            : this(null, connName, null)
        {
            
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connName"></param>
        /// <param name="remAddr"></param>
        public TcpConn(string connName, NetNode remAddr)
            : this(null, connName, remAddr)
        {
        }
        
        /// <summary>
        /// This defaults to true, so every connect pings the device first unless RequirePingSuccess
        /// is turned off before connecting.
        /// </summary>
        private bool m_fRequirePing = true;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="locAddr"></param>
        /// <param name="connName"></param>
        /// <param name="remAddr"></param>
        public TcpConn(NetNode locAddr, string connName, NetNode remAddr)
            : base(connName)
        {
            // A null local address becomes a default NetNode, and SetDefLocalPort then fills in
            // the port.
            if (locAddr == null)
            {
                locAddr = new NetNode();
            }

            SetDefLocalPort(locAddr);

            // The socket is created before the try block so that Close in the catch always has a
            // socket to release.
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // The socket is bound before any connect, so the outgoing connection uses the
                // chosen local address and port.
                m_socket.Bind(locAddr);

                TxBufferLength = DEFAULT_TX_BUFFER;
                RxBufferLength = DEFAULT_RX_BUFFER;
                MtuSize = DEFAULT_MTU_SIZE;

                // If remote address specified, connect
                if (remAddr != null)
                {
                    // When a remote address is given, the constructor blocks until the connection
                    // succeeds or fails, for up to the ping and connect timeouts.
                    Connect(remAddr);
                }

                // Set up an outgoing queue
                m_sendQ = new BoundedBlockingQueue<BaseConn.DataEntry>(TCP_SEND_Q_SIZE);
            }
            catch
            {
                // On any failure, including a failed connect, the socket is released before the
                // exception is rethrown, so a half-built instance never holds it.
                Close();
                throw;
            }
        }
        /// <summary>
        /// Called by the connection listener when a remote
        /// connection is accepted
        /// </summary>
        /// <param name="connName"></param>
        /// <param name="accepted"></param>
        internal TcpConn(string connName, Socket accepted)
            : base(connName)
        {
            // This constructor wraps a socket that is already connected, such as one returned by
            // Accept. It does no binding and no pinging.
            if (accepted == null)
            {
                throw new ArgumentNullException();
            }

            if (!accepted.Connected)
            {
                throw new ArgumentException("Not a connected socket");
            }

            m_socket = accepted;
            TxBufferLength = DEFAULT_TX_BUFFER;
            RxBufferLength = DEFAULT_RX_BUFFER;
            MtuSize = DEFAULT_MTU_SIZE;
            m_sendQ = new BoundedBlockingQueue<BaseConn.DataEntry>(TCP_SEND_Q_SIZE);
        }
        #endregion

        /// <summary>
        /// Called to check that a connection is still connected,
        /// Throws a SocketException if the connection has closed
        /// </summary>
        private void CheckConnected()
        {
            // Check the status of the socket each time a packet is
            // sent. If the peer is disconnected, then a socket exception
            // is thrown here.
            try
            {
                // A disposed or disposing connection skips the check entirely and is treated as
                // still connected here.
                if (!IsDisposing && !IsDisposed)
                {
                    // NOTE - the 0 length is intentional, this is the
                    // only way to have the Send return socket closed.
                    m_socket.Send(sm_abTemp, 0, SocketFlags.None);

                    // After a zero-length send, Connected reflects the outcome of that send. A
                    // false value is turned into an exception so callers see one failure path.
                    if (!m_socket.Connected)
                    {
                        throw new SocketException();
                    }
                }
            }
            // Handling of this exception in this manner is a bit of a hack and should change
            catch (SocketException e)
            {
                // Error 10035 is WSAEWOULDBLOCK. On a non-blocking socket it only means the send
                // would block, so it is not treated as a disconnect.
                if (!e.NativeErrorCode.Equals(10035))
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Start receive called
        /// </summary>
        protected override void SubStartReceive()
        {
            // Receiving is refused while a connect is still pending, as well as after a
            // disconnect.
            if (!IsConnected)
            {
                throw new InvalidOperationException("Socket is not connected");
            }

            base.SubStartReceive();
        }

        /// <summary>
        /// Linger state changer
        /// </summary>
        protected LingerOption LingerState
        {
            get
            {
                return m_socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger) as LingerOption;
            }
            set
            {
                m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, value);
            }
        }

        /// <summary>
        /// Use to query / set linger enabled on a TCP connection
        /// </summary>
        public bool LingerOn
        {
            get
            {
                return this.LingerState.Enabled;
            }
            set
            {
                // The current option is read first so that changing one field keeps the other:
                // setting LingerOn keeps the existing LingerTime.
                LingerOption l = LingerState;
                this.LingerState = new LingerOption(value, l.LingerTime);
            }
        }

        /// <summary>
        /// Use to query / set linger time on a TCP connection
        /// </summary>
        public int LingerTime
        {
            get
            {
                return this.LingerState.LingerTime;
            }
            set
            {
                // The enabled flag is preserved in the same way as in LingerOn.
                LingerOption l = LingerState;
                this.LingerState = new LingerOption(l.Enabled, value);
            }
        }

        /// <summary>
        /// Use to query / set nagle implementation on a TCP connection
        /// </summary>
        public bool NoDelay
        {
            get
            {
                return ((int)m_socket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug) == 1);
            }
            set
            {
                m_socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, value ? 1 : 0);
            }
        }

        /// <summary>
        /// Use to query / set expedited state on a TCP connection
        /// </summary>
        public bool Expedited
        {
            get
            {
                return ((int)m_socket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.AcceptConnection) == 1);
            }
            set
            {
                m_socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.AcceptConnection, value ? 1 : 0);
            }
        }

        /// <summary>
        /// Use to query / set whether to use TCP keepalives for a connection
        /// </summary>
        public bool TcpKeepalive
        {
            get
            {
                return ((int)m_socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive) == 1);
            }
            set
            {
                m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value ? 1 : 0);
            }
        }

        /// <summary>
        /// Used to indicate whether ping is required prior to connection. By default
        /// a ping will be performed when a connection request is made.
        /// </summary>
        public bool RequirePingSuccess
        {
            get { return m_fRequirePing; }
            set { m_fRequirePing = value; }
        }


        /// <summary>
        /// Gets whether the connection is connected
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // This takes the same lock as BeginConnect and EndConnect, so it never reports
                // connected while a connect is half-finished.
                using (TimedLock.Lock(SyncRoot))
                {
                    return !this.IsDisposed && !this.IsConnecting && Socket.Connected;
                }
            }
        }

        /// <summary>
        /// Gets whether the connection is in the process of connecting
        /// </summary>
        public bool IsConnecting
        {
            get
            {
                using (TimedLock.Lock(this.SyncRoot))
                {
                    return m_pending != null;
                }
            }
        }

        /// <summary>
        /// Get the required size for the buffer, which will be at least MTU
        /// </summary>
        protected override int BufferSize
        {
            get
            {
                // When data is waiting, the buffer is sized to everything available so it can be
                // read in one receive. For example, 5000 bytes waiting with an MTU of 2048 gives a
                // 5000-byte buffer. Otherwise the size falls back to MtuSize.
                if (m_socket != null && m_socket.Available > 0)
                {
                    return m_socket.Available;
                }
                else
                {
                    return MtuSize;
                }
            }
        }

        #region Connection stuff

        /// <summary>
        /// Begins an asynchronous connect to the specified remote address
        /// </summary>
        /// <param name="remAddr">Address to connect to</param>
        /// <param name="callback">Optional user defined callback</param>
        /// <param name="asyncState">Optional user defined state object</param>
        /// <returns>An IAsyncResult that indicates when the connection has completed</returns>
        public IAsyncResult BeginConnect(NetNode remAddr, AsyncCallback callback, object asyncState)
        {
            // remAddr must not be null. The logging call dereferences it before any check.
            LOG.INFO("Connecting {0} to {1}", this.ConnectionName, remAddr.ToString());

            using (TimedLock.Lock(SyncRoot))
            {
                // Both checks and the assignment of m_pending happen under one lock, so two
                // concurrent callers cannot both start a connect.
                if (IsConnected)
                {
                    throw new InvalidOperationException("Socket is already connected");
                }
                if (IsConnecting)
                {
                    throw new InvalidOperationException("Socket already connecting");
                }

                // This may fill in a default port. A port still at 0 afterwards is rejected, since
                // TCP cannot connect to port 0.
                SetDefRemotePort(remAddr);
                if (remAddr.Port == 0)
                {
                    throw new ArgumentException("Must supply a port for the remote address");
                }

                if (this.RequirePingSuccess)
                {
                    using (Ping p = new Ping())
                    {
                        // Ping.Send blocks while the lock is held, so other users of SyncRoot wait
                        // for up to two ping timeouts.
                        PingReply r = p.Send(remAddr.Address, DEFAULT_PING_TIMEOUT);

                        // Retry the ping
                        if (r.Status != IPStatus.Success)
                        {
                            // One retry is allowed so that a single dropped echo does not fail the
                            // connect. Two failures in a row throw before any connect is
                            // attempted.
                            r = p.Send(remAddr.Address, DEFAULT_PING_TIMEOUT);
                            if (r.Status != IPStatus.Success)
                            {
                                throw new InvalidOperationException(string.Format("Device at address {0} is not IP contactable", remAddr.Address));
                            }
                        }
                    }
                }
                else
                {
                    LOG.DEBUG(string.Format("Not bothering to ping device {0} as property RequirePingSuccess is turned off", remAddr.Address));
                }

                // Storing the result in m_pending is what lets EndConnect accept only this exact
                // IAsyncResult.
                return (m_pending = m_socket.BeginConnect(remAddr, callback, asyncState));
            }
        }

        /// <summary>
        /// Connect synchronously to the specified remote address
        /// </summary>
        /// <param name="remAddr">Address to connect to</param>
        public void Connect(NetNode remAddr)
        {
            // The blocking form is just the async pair run back to back. Any failure leaves the
            // connection closed.
            EndConnect(BeginConnect(remAddr, null, null));
        }

        /// <summary>
        /// Called to terminate the connect
        /// </summary>
        /// <param name="asyncRes">IAsyncResult obtained from the corresponding connect</param>
        /// <exception cref="System.Net.Sockets.SocketException"/>
        /// <exception cref="System.ArgumentNullException"/>
        /// <exception cref="System.ArgumentException"/>
        /// <exception cref="System.TimeoutException"/>
        public void EndConnect(IAsyncResult asyncRes)
        {
            if (asyncRes == null)
            {
                throw new ArgumentNullException("asyncRes");
            }

            using (TimedLock.Lock(SyncRoot))
            {
                // Only the IAsyncResult from the latest BeginConnect is accepted. A stale or
                // foreign result is rejected without touching the pending connect.
                if (asyncRes != m_pending)
                {
                    throw new ArgumentException("Not the correct async result object");
                }

                // If the connection was disposed meanwhile, this returns quietly and leaves
                // m_pending as it is.
                if (IsDisposed)
                {
                    LOG.WARN("Connection {0} has been disposed", this.ConnectionName);
                    return;
                }

                try
                {
                    // The wait happens while the lock is held, so IsConnected and IsConnecting
                    // block for up to CONNECT_TIMEOUT during this call.
                    if (!m_pending.AsyncWaitHandle.WaitOne(CONNECT_TIMEOUT))
                    {
                        throw new TimeoutException(string.Format("Connecting to {0} timed out", ConnectionName));
                    }

                    m_socket.EndConnect(m_pending);
                    m_pending = null;
                }
                catch (Exception e)
                {
                    // Any failure, including a timeout, clears the pending state and closes the
                    // connection. A new TcpConn is needed to retry.
                    m_pending = null;

                    LOG.ERROR("Failed to complete connect request", e);

                    Close();
                    throw;
                }
            }
        }

        #endregion

        #region Data Xfers

        public override bool Send(byte[] buffer, int offset, int count)
        {
            // Each send first probes the socket, so a dropped peer is reported to the caller as a
            // SocketException rather than being queued.
            CheckConnected();
            return base.Send(buffer, offset, count);
        }

        public override bool Send(byte[] buffer, int offset, int count, int nTimeout)
        {
            CheckConnected();
            return base.Send(buffer, offset, count, nTimeout);
        }

        #endregion
    }
}
