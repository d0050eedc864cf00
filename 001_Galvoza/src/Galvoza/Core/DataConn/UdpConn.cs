/*
 * Wraps a UDP datagram socket on top of IpConn. Every constructor chains to the six-argument one,
 * which configures the socket from the remote address: a multicast remote joins that group, a
 * unicast non-broadcast remote with source filtering connects the socket, and anything else leaves
 * it unconnected. m_remAddr then serves as the default destination for Send and for SendTo calls
 * given a null destination, and it decides whether the multicast properties may be used. Leaving a
 * multicast group happens in CleanUpSocket, using the membership stored in m_mco.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using CyneTro.Logging;
using Galvoza.Core.Utilities;

namespace Galvoza.Core.DataConn
{
    /// <summary>
    /// UDP connection class
    /// </summary> 
    class UdpConn : IpConn
    {
        /// <summary>
        /// Capacity of the bounded outgoing queue created at the end of the main constructor.
        /// </summary>
        private const int UDP_SEND_Q_SIZE = 50;
        
        /// <summary>
        /// Remote address with its default port applied; it drives IsMulticast, RemoteAddr and the
        /// default destination of the send methods.
        /// </summary>
        private NetNode m_remAddr;
        /// <summary>
        /// Set only when a multicast group was joined, so CleanUpSocket knows to leave it.
        /// </summary>
        private MulticastOption m_mco;

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connName"></param>
        public UdpConn(string connName)
            : this(null, connName, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="locAddr"></param>
        /// <param name="connName"></param>
        public UdpConn(NetNode locAddr, string connName)
            : this(locAddr, connName, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connName"></param>
        /// <param name="remAddr"></param>
        public UdpConn(string connName, NetNode remAddr)
            : this(null, connName, remAddr)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="locAddr"></param>
        /// <param name="connName"></param>
        /// <param name="remAddr"></param>
        public UdpConn(NetNode locAddr, string connName, NetNode remAddr)
            : this(locAddr, connName, remAddr, false, true, false)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="locAddr"></param>
        /// <param name="connName"></param>
        /// <param name="remAddr"></param>
        public UdpConn(NetNode locAddr, string connName, NetNode remAddr, bool fSrcFilter)
            : this(locAddr, connName, remAddr, false, fSrcFilter, false)
        {
        }

        /// <summary>
        /// Assigned from fSrcFilter by the main constructor; when true, a unicast, non-broadcast
        /// remote address leads to the socket being connected to that peer.
        /// </summary>
        bool m_fSrcFilter = true;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="locAddr">Address to bind to when communicating</param>
        /// <param name="connName">Name of the connection</param>
        /// <param name="remAddr">Remote address only from which to receive packets</param>
        /// <param name="fExclusive">Obtain exclusive ownership of the local address.
        /// When this is FALSE multiple listeners on the same address are permitted</param>
        /// <param name="fSrcFilter">Filter to communicate with source address only</param>
        public UdpConn(NetNode locAddr, string connName, NetNode remAddr, bool fExclusive, bool fSrcFilter, bool fRecvThread)
            : base(connName)
        {
            // Stored for the base class; every shorter constructor passes false.
            m_fRecvThread = fRecvThread;

            if (locAddr == null)
            {
                locAddr = new NetNode();
            }

            // m_remAddr must be assigned before the IsMulticast check below, because that property
            // reads it.
            SetDefRemotePort(remAddr);
            m_remAddr = remAddr;
            m_fSrcFilter = fSrcFilter;

            if (IsMulticast)
            {
                // A multicast socket binds to the group's port: a group on port 5000 with a local
                // port of 0 binds 5000, while a local port of 6000 throws.
                if (locAddr.Port == 0)
                {
                    locAddr.Port = m_remAddr.Port;
                }
                else if (locAddr.Port != m_remAddr.Port)
                {
                    LOG.ERROR("Local port must match multicast port");
                    throw new ArgumentException("Local port must match multicast port");
                }
            }

            // Runs after the multicast adjustment, so a port copied from the group is not replaced
            // by the default.
            SetDefLocalPort(locAddr);

            LOG.DEBUG("Connection {0} will expect data from: {1}", this.ConnectionName, m_remAddr);

            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                // When not exclusive, address reuse is also switched on so several sockets can
                // bind the same local address; any failure closes the socket before rethrowing,
                // since the object is never completed.
                m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, fExclusive ? 1 : 0);
                if (!fExclusive)
                {
                    m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                }
            }
            catch (Exception e)
            {
                LOG.ERROR("Failed to set exclusivity for socket: {0}", e.Message);
                m_socket.Close();
                throw;
            }

            if (IsMulticast)
            {
                LOG.DEBUG("Connection {0} will be multicast", this.ConnectionName);

                if (!fExclusive)
                {
                    LOG.DEBUG("Socket for connection {0} will allow address reuse", this.ConnectionName);

                    try
                    {
                        // Multicast sockets that are not exclusive set address reuse a second
                        // time, in integer form.
                        m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    }
                    catch (Exception e)
                    {
                        LOG.ERROR("Failed to allow address reuse for socket: {0}", e.Message);
                        m_socket.Close();
                        throw;
                    }
                }
            }

            LOG.DEBUG("Connection {0} binding to {1}", this.ConnectionName, locAddr);
            try
            {
                // A bind failure closes the socket before rethrowing, as with the options above.
                m_socket.Bind(locAddr);
            }
            catch (Exception e)
            {
                LOG.ERROR("Failed to bind socket: {0}", e.Message);
                m_socket.Close();
                throw;
            }

            if (IsMulticast)
            {
                LOG.DEBUG("Connection {0} joining multicast group {1}", this.ConnectionName, m_remAddr.Address.ToString());

                // The group comes from the remote address and the interface from the local bind
                // address.
                m_mco = new MulticastOption(m_remAddr.Address, locAddr.Address);
                try
                {
                    m_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, m_mco);
                }
                catch (Exception e)
                {
                    LOG.ERROR("Failed to add multicast membership: {0}", e.Message);
                    m_socket.Close();
                    throw;
                }

            }
            else if (m_remAddr != null && !m_remAddr.IsBroadcast && m_fSrcFilter)
            {
                LOG.DEBUG("Connection {0} connecting to: {1}", this.ConnectionName, m_remAddr);
                try
                {
                    // A failed connect is only logged; construction continues with an unconnected
                    // socket.
                    m_socket.Connect(m_remAddr);
                }
                catch (Exception e)
                {
                    LOG.ERROR("Failed to complete UDP connection to remote address {0}: {1}", m_remAddr.ToString(), e.Message);
                }
            }

            // Buffer sizes, MTU and the send queue are set only after the socket is fully
            // configured.
            TxBufferLength = DEFAULT_TX_BUFFER;
            RxBufferLength = DEFAULT_RX_BUFFER;
            MtuSize = DEFAULT_MTU_SIZE;
            m_sendQ = new BoundedBlockingQueue<BaseConn.DataEntry>(UDP_SEND_Q_SIZE);
        }
        #endregion

        protected override void CleanUpSocket()
        {
            // In case a multicast and was shutdown
            if (m_mco != null)
            {
                // The group is left before the base cleanup runs, and clearing m_mco makes any
                // later cleanup skip this step.
                m_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, m_mco);
                m_mco = null;
            }

            base.CleanUpSocket();
        }

        #region Data Xfers
        public override bool Send(byte[] buffer, int offset, int count)
        {
            // Goes straight to the base SendTo with RemoteAddr, so the null and port checks of the
            // override below are not applied.
            return base.SendTo(buffer, offset, count, RemoteAddr);
        }

        public override bool SendTo(byte[] buffer, int offset, int count, NetNode dest, int nTimeout)
        {
            if (dest == null)
            {
                dest = m_remAddr;
            }

            if (dest.Port == 0)
            {
                throw new ArgumentException("Must specify a port for the destination address");
            }

            return base.SendTo(buffer, offset, count, dest, nTimeout);
        }

        public override bool SendTo(byte[] buffer, int offset, int count, NetNode dest)
        {
            // Uses the base class's SOCKET_SEND_TIMEOUT as the default timeout.
            return SendTo(buffer, offset, count, dest, SOCKET_SEND_TIMEOUT);
        }
        #endregion

        #region Multicast stuff

        /// <summary>
        /// Specifies whether loop back is permitted for multicast. Throws an
        /// exception on set otherwise; returns false when get.
        /// </summary>
        public bool MulticastLoopback
        {
            get
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    // Unlike the setter, a non-multicast connection reports false instead of
                    // throwing.
                    if (!this.IsMulticast)
                    {
                        return false;
                    }
                    object val = m_socket.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback);
                    // The option is read back as an int, where 1 means loopback is on.
                    return (int)val == 1;
                }
            }
            set
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    if (!this.IsMulticast)
                    {
                        LOG.ERROR("Cannot set multicast loopback on non multicast connection");
                        throw new InvalidOperationException("Cannot set loopback on non-multicast connection");
                    }
                    m_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, value ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Query / set MulticastTTL. Returns -1 for non multicast connection
        /// </summary>
        public int MulticastTTL
        {
            get
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    if (!this.IsMulticast)
                    {
                        // -1 marks a connection that is not multicast.
                        return -1;
                    }
                    object ttl = m_socket.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive);
                    return Convert.ToInt32(ttl);
                }
            }
            set
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    if (!this.IsMulticast)
                    {
                        LOG.ERROR("Cannot set multicast loopback on non multicast connection");
                        throw new InvalidOperationException("Cannot set loopback on non-multicast connection");
                    }
                    m_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, value);
                }
            }
        }

        /// <summary>
        /// Gets / sets the multicast interface to be used on a connection. Will return
        /// null when not connected to a multicast IP, and will throw an exception
        /// on setting when not
        /// </summary>
        public IPAddress MulticastInterface
        {
            get
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    if (!this.IsMulticast)
                    {
                        return null;
                    }
                    object ip = m_socket.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface);
                    // The option value is taken as a long; 0 means no interface has been set and
                    // yields null, and any other value is turned into an IPAddress.
                    long val = Convert.ToInt64(ip);
                    if (val == 0)
                    {
                        return null;
                    }
                    return new IPAddress(val);
                }
            }
            set
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    if (!this.IsMulticast)
                    {
                        LOG.ERROR("Cannot set multicast loopback on non multicast connection");
                        throw new InvalidOperationException("Cannot set loopback on non-multicast connection");
                    }
                    // A null value is passed through unchanged; otherwise the option receives the
                    // address bytes.
                    m_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, (value == null) ? null : value.GetAddressBytes());
                }
            }
        }

        /// <summary>
        /// Gets whether this connection is a multicast UDP connection
        /// </summary>
        public bool IsMulticast
        {
            // True only when a remote address exists and is multicast; a connection built without
            // a remote address is never multicast.
            get { return (m_remAddr != null && m_remAddr.IsMulticast); }
        }

        /// <summary>
        /// Gets the remote address
        /// </summary>
        public override EndPoint RemoteAddr
        {
            // Null when the connection was built without a remote address.
            get { return m_remAddr; }
        }
        #endregion
    }
}
