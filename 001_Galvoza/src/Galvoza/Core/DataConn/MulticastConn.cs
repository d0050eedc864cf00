/*
 * Sends and receives UDP multicast on its own socket, outside the BaseConn receive pipeline. The
 * constructor binds to the local address on the group's port and joins the group, and Send posts
 * datagrams to the group. Receive stores a handler and starts a chain of asynchronous reads, each
 * into a fresh 2048-byte array that is passed straight to the handler on the completion thread.
 * The chain re-posts itself while m_receiving is set, and Dispose clears that flag and closes the
 * socket.
 */
using System;
using System.Linq;
using System.Net;
using Galvoza.Core.Data;
using Galvoza.Core.Utilities;
using CyneTro.Logging;
using System.Net.Sockets;

namespace Galvoza.Core.DataConn
{
    internal class MulticastConn : BaseDisposable
    {
        #region Fields
        private IPAddress m_mcastAddr;
        private IPAddress m_localAddr;
        /// <summary>
        /// Each instance has its own socket, port and membership.
        /// </summary>
        private int m_mcastPort;
        private Socket m_mcastSocket;
        private MulticastOption m_mcastOption;
        private bool m_receiving;
        private RxDataHandler2 m_handler;
        #endregion
        #region Constructor
        public MulticastConn( NetNode mcastAddr, NetNode localAddr )
        {
            m_mcastAddr = mcastAddr.Address;
            m_mcastPort = mcastAddr.Port;
            m_localAddr = localAddr.Address;
            // Runs during construction, so a socket that fails to bind or join the group makes the
            // constructor throw.
            Start();
        }

        #endregion

        #region Methods
        /// <summary>
        /// Errors are swallowed, so a failed send is not reported to the caller.
        /// </summary>
        public void Send(byte[] buff, int offset, int length)
        {
            try
            {
                m_mcastSocket.SendTo(buff, offset, length, SocketFlags.None, new IPEndPoint(m_mcastAddr, m_mcastPort));
            }
            catch
            {
            }
        }

        public void Close()
        {
            (this as IDisposable).Dispose();
            return;
        }

        private void Start()
        {
            try
            {
                m_mcastSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                EndPoint Ep = new IPEndPoint(m_localAddr, m_mcastPort);
                try
                {
                    // Address reuse is turned on before Bind so that other sockets on the host can
                    // bind the same group port.
                    m_mcastSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                }
                catch (Exception)
                {
                    throw;
                }
                m_mcastSocket.Bind(Ep);
                // Joins the group on the interface given by the local address.
                m_mcastOption = new MulticastOption(m_mcastAddr, m_localAddr);
                m_mcastSocket.SetSocketOption(SocketOptionLevel.IP,
                SocketOptionName.AddMembership, m_mcastOption);
            }
            catch
            {
                // a socket that cannot bind or join the group is of no use, so the caller is told
                m_mcastSocket.Close();
                throw;
            }
        }

        public void Receive(RxDataHandler2 handler)
        {
            m_handler = handler;
            m_receiving = true;
            Receive();
        }

        private void Receive()
        {
            // A new array for each read, since the previous one has just been handed to the
            // handler.
            byte[] buffBuilder = new Byte[2048];
            EndPoint fromAddress = new IPEndPoint(IPAddress.Any, 0);
            m_receiving = true;
            m_mcastSocket.BeginReceiveFrom(buffBuilder, 0, buffBuilder.Length,
                                              SocketFlags.None, ref fromAddress,
                                              new AsyncCallback(EndReceiveFrom), buffBuilder);
        }

        private void EndReceiveFrom(IAsyncResult result)
        {
            try
            {
                EndPoint fromAddress = new IPEndPoint(IPAddress.Any, 0);
                int bytesRead = m_mcastSocket.EndReceiveFrom(result, ref fromAddress);
                byte[] dataRead = (byte[])result.AsyncState;
                if (m_handler != null)
                {
                    // The offset is 0 because each read fills its array from the start; the
                    // handler runs on the socket's completion thread.
                    m_handler(dataRead, 0, bytesRead, DateTime.UtcNow, fromAddress);
                }
            }
            catch (Exception ex)
            {
                // After Dispose the pending read is expected to fail, so only failures that happen
                // while still receiving are logged.
                if (m_receiving)
                {
                    LOG.WARN("Multicast receive failed: {0}", ex.Message);
                }
            }
            try
            {
                // Re-posted after a failed read or handler too, but only while receiving; dispose
                // clears the flag and closes the socket, which fails the pending read.
                if (m_receiving)
                {
                    Receive();
                }
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Cleared before Close so that the read Close aborts is neither logged nor re-posted.
            m_receiving = false;
            m_mcastSocket.Close();
        }
        #endregion
    }
}
