using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using Galvoza.Core;
using Galvoza.Core.Utilities;
using CyneTro.Logging;

namespace Galvoza.Core.DataConn
{
    class TcpConnListener : BaseDisposable
    {
        /// <summary>
        /// This is the number of accept operations kept outstanding at once, so a burst of up to 16
        /// arrivals can be accepted without waiting for callbacks.
        /// </summary>
        private const int ACCEPT_NUMBER = 16;

        private Socket m_socket;
        private TcpConnHandler m_handler;
        private string m_name;
        private int m_connCount;
        private int m_queueLen;

        /// <summary>
        /// For creating a tcp connection listener object that listens on
        /// a specific local interface
        /// </summary>
        /// <param name="localAddr">local address to listen on</param>
        /// <param name="name">Name of the listener - for display purposes only</param>
        public TcpConnListener(NetNode localAddr, string name)
        {
            if (localAddr == null)
            {
                throw new ArgumentNullException("localAddr");
            }

            LOG.INFO("Creating listener {0} to listen on {1}", name, localAddr.ToString());

            m_name = name;
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Linger is disabled on the listening socket, so closing it does not wait to flush
            // data.
            m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(false, 0));
            // The socket is bound in the constructor but does not listen until StartListening is
            // called.
            m_socket.Bind(localAddr);
        }

        /// <summary>
        /// Call the configured handler asynchronously
        /// </summary>
        /// <param name="state"></param>
        private void AsyncCallHandler(object state)
        {
            TcpConn c = state as TcpConn;
            try
            {
                // The handler runs on a thread-pool thread and owns the new connection. Its
                // exceptions are logged, never propagated, and do not stop the listener.
                m_handler(c);
            }
            catch (Exception e)
            {
                LOG.WARN("Listener {0} caught exception in conn handler: {1}", m_name, e);
            }
        }

        #region Async/ConnectionArrival Stuff
        /// <summary>
        /// Sets forth an async conn accept
        /// </summary>
        private void BeginAccept()
        {
            m_socket.BeginAccept(OnSocketAccepted, null);
        }

        /// <summary>
        /// Async sockets accepted callback
        /// </summary>
        /// <param name="asyncRes"></param>
        private void OnSocketAccepted(IAsyncResult asyncRes)
        {
            try
            {
                // After Dispose the socket field is null. Callbacks that fire while the socket is
                // closing return here and do not rearm.
                if (m_socket == null)
                {
                    return;
                }

                Socket s = m_socket.EndAccept(asyncRes);

                // Each accepted connection is named after the listener with a running count, for
                // example "Ctl[3]". Interlocked keeps the numbers unique across concurrent
                // callbacks.
                string name = string.Format("{0}[{1}]", m_name, Interlocked.Increment(ref m_connCount));
                try
                {
                    TcpConn c = new TcpConn(name, s);
                    // The handler is queued rather than called directly, so a slow handler never
                    // delays the next accept.
                    ThreadPool.QueueUserWorkItem(AsyncCallHandler, c);
                }
                catch (Exception e)
                {
                    LOG.WARN("Listener {0} caught exception creating new conn: {1}", m_name, e);
                    // no connection owns the accepted socket, so it is closed here
                    s.Close();
                }

                // Each completed accept rearms exactly one new accept, which keeps the pool at
                // ACCEPT_NUMBER. A failure to build one connection does not shrink it.
                BeginAccept();
            }
            catch (Exception e)
            {
                LOG.ERROR("Listener {0} failed: {1}", m_name, e);
                // Any failure of the listening socket itself, including EndAccept throwing during
                // close, disposes the whole listener.
                BaseDispose();
            }
        }
        #endregion

        #region Overrides
        protected override void Dispose(bool disposing)
        {
            if (disposing && m_socket != null)
            {
                m_socket.Close();
                m_socket = null;
                // Clearing the handler also makes IsListening report false.
                m_handler = null;
            }
        }
        #endregion

        #region IDisposable implementation
        public void Dispose()
        {
            BaseDispose();
        }
        #endregion

        #region Properties
        /// <summary>
        /// The local address the listener is listening on
        /// </summary>
        public EndPoint LocalAddr
        {
            get
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    this.CheckDisposed();
                    return m_socket.LocalEndPoint;
                }
            }
        }

        /// <summary>
        /// The length of the backlog queue for the listening socket
        /// </summary>
        public int QueueLength
        {
            get { return m_queueLen; }
        }

        /// <summary>
        /// Whether the listener is currently listening
        /// </summary>
        public bool IsListening
        {
            get
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    // Listening state is derived from whether a handler is set, not from the
                    // socket.
                    return !this.IsDisposed && m_handler != null;
                }
            }
        }

        /// <summary>
        /// The name of the listener object, for reference and debugging purposes
        /// </summary>
        public string ListenerName
        {
            get { return m_name; }
        }
        #endregion

        /// <summary>
        /// Tells the listener to connect and listen for new connections
        /// </summary>
        /// <param name="handler"></param>
        public void StartListening(TcpConnHandler handler, int queueLength)
        {
            LOG.INFO("Listener {0} will listen with queueLength={1}", this.ListenerName, queueLength);
            
            if (handler == null)
            {
                LOG.INFO("Null connection handler supplied");
                throw new ArgumentNullException("handler");
            }

            using (TimedLock.Lock(SyncRoot))
            {
                if (IsListening)
                {
                    LOG.ERROR("Listener {0} already listening", this.ListenerName);
                    throw new InvalidOperationException("Already listening");
                }


                // queueLength is passed to the socket as its backlog of pending connections.
                m_socket.Listen(queueLength);
                LOG.INFO("Listener {0} will now commence accepting connection", this.ListenerName);

                // The handler is set before the accepts are posted, so a connection that completes
                // immediately always finds a handler.
                m_handler = handler;
                m_queueLen = queueLength;

                // Keep a pool of accepts available - MSDN recommends keeping connect
                // requests to a minimum
                for (int i = 0; i < ACCEPT_NUMBER; i++)
                {
                    BeginAccept();
                }
            }
        }
    }
}
