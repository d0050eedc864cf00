/*
 * Adds IP-specific sending and address views to SockConn. The NetNode overloads fill in a default
 * port before queueing the send, and the address properties cast the socket's end points to
 * IPEndPoint.
 */
using System;
using Galvoza.Core.Utilities;
using Galvoza.Core.Data;
using System.Net;

namespace Galvoza.Core.DataConn
{
    internal abstract class IpConn : SockConn
    {
        #region Constructors

        protected IpConn(String connName)
            : base(connName)
        {
        }

        #endregion
        #region Methods

        /// <summary>
        /// Changes the caller's NetNode in place, and only when its port is 0; the base defaults
        /// are 0, so nothing changes unless a derived class overrides DefLocalPort or
        /// DefRemotePort.
        /// </summary>
        protected void SetDefLocalPort(NetNode locAddr)
        {
            if ((locAddr != null) && (locAddr.Port == 0))
            {
                locAddr.Port = DefLocalPort;
            }
        }

        protected void SetDefRemotePort(NetNode remAddr)
        {
            if ((remAddr != null) && (remAddr.Port == 0))
            {
                remAddr.Port = DefRemotePort;
            }
        }

        protected virtual int DefRemotePort
        {
            get { return 0; }
        }

        protected virtual int DefLocalPort
        {
            get { return 0; }
        }

        public sealed override Type RemoteObjectType
        {
            get { return typeof(IPEndPoint); }
        }



        public virtual bool SendTo(byte[] buffer, int offset, int count, NetNode dest)
        {
            return (SendTo(buffer, offset, count, dest, SOCKET_SEND_TIMEOUT));
        }

        public virtual bool SendTo(byte[] buffer, int offset, int count,
                                    NetNode dest, int nTimeout)
        {
            // Only these NetNode overloads apply the default port; the inherited EndPoint
            // overloads send to the address as given.
            SetDefRemotePort(dest);
            return (SendDataTo(buffer, offset, count, dest, nTimeout));
        }

        public bool SendTo(byte[] buffer, NetNode dest)
        {
            return (SendTo(buffer, 0, buffer.Length, dest));
        }

        #region LocalIp / RemoteIp Address Properties

        public IPEndPoint RemoteIPAddr
        {
            get
            {
                // Null whenever RemoteAddr is null or is not an IPEndPoint.
                return (RemoteAddr as IPEndPoint);
            }
        }

        public IPEndPoint LocalIPAddr
        {
            get
            {
                return (LocalAddr as IPEndPoint);
            }
        }




        #endregion

        #endregion
    }
}
