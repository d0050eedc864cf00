using System;
using System.Net;
using System.Collections.Generic;

using CyneTro.Logging;
using Galvoza.Core.Utilities;

namespace Galvoza.Core.DataConn
{
    /// <summary>
    /// Several listeners can share one UdpConn per local address. Received packets are routed by
    /// local address together with the sender's port, and any sender IP matches.
    /// </summary>
    class UDPListener
    {
        private static object sm_syncRoot = new object();

        // Receive UDP conns
        private static Dictionary<NetNode, UdpConn> sm_connections = new Dictionary<NetNode, UdpConn>();
        // Number of listeners for each connection
        private static Dictionary<NetNode, int> sm_connectionUsers = new Dictionary<NetNode, int>();

        // Callbacks for a connection
        private static Dictionary<KeyValuePair<NetNode, NetNode>, List<RxDataHandler>> sm_callbacks = new Dictionary<KeyValuePair<NetNode, NetNode>, List<RxDataHandler>>();
        
        private NetNode m_locAddr;
        private NetNode m_remoteAddr;
        private RxDataHandler m_callback;

        /// <summary>
        /// Construction adds a new callback to be called for a particular local address
        /// and remote port combination. If necessary, a new receive UDP conn object
        /// is created.
        /// </summary>
        /// <param name="locAddr">Local address to listen on</param>
        /// <param name="remAddr">Remote address to back filter on. The port only is used.</param>
        /// <param name="callback">Callback to add.</param>
        public UDPListener(NetNode locAddr, NetNode remAddr, RxDataHandler callback)
        {
            m_locAddr = locAddr;
            m_remoteAddr = remAddr;
            m_callback = callback;

            // The key ignores the remote IP and keeps only its port, so callbacks match packets
            // from any host that uses that source port.
            KeyValuePair<NetNode, NetNode> kvp = new KeyValuePair<NetNode, NetNode>(locAddr, new NetNode(IPAddress.Any, remAddr.Port));
            
            lock (sm_syncRoot)
            {
                // If the handler is already configured just add this callback
                if (sm_callbacks.ContainsKey(kvp))
                {
                    List<RxDataHandler> val = sm_callbacks[kvp];
                    // Each callback list has its own lock, so additions do not race with
                    // DataReceived iterating the list.
                    lock (val)
                    {
                        val.Add(callback);
                    }
                }
                // Otherwise, create a new callback list for this conjunction of local and remote
                else
                {
                    sm_callbacks.Add(kvp, new List<RxDataHandler> { callback });
                }
                
                if (!sm_connections.ContainsKey(locAddr))
                {
                    try
                    {
                        // The first listener's remote address decides the shared connection's
                        // filtering and multicast membership for every later listener on this
                        // local address.
                        sm_connections.Add(locAddr, new UdpConn(locAddr, string.Format("UDP Listener for {0}:{1}", locAddr.Address, locAddr.Port), remAddr));
                        sm_connectionUsers.Add(locAddr, 1);
                        // Callbacks therefore run on the receive callback path rather than on a
                        // dedicated thread.
                        sm_connections[locAddr].UseRecvThread = false;
                        sm_connections[locAddr].StartReceive(OnDataReceived);
                    }
                    catch (Exception e)
                    {
                        // a connection that was registered but could not start receiving is
                        // dropped, with this listener's callback
                        lock (sm_callbacks[kvp])
                        {
                            sm_callbacks[kvp].Remove(callback);
                        }
                        if (sm_connections.ContainsKey(locAddr))
                        {
                            sm_connections[locAddr].Close();
                            sm_connections.Remove(locAddr);
                            sm_connectionUsers.Remove(locAddr);
                        }
                        LOG.ERROR("Error creating UDP listener for {0}: {1}", locAddr, e.ToString());
                        throw new Exception(string.Format("Error creating UDP listener for {0}", locAddr));
                    }
                }
                else
                {
                    // Later listeners only add to the reference count. Close decrements it and
                    // closes the shared connection when the count reaches zero.
                    sm_connectionUsers[locAddr]++;
                }
            } // lock (sm_syncRoot)
        }

        #region Sending connection
        public void SendTo(NetNode remAddr, byte[] data, int offset, int size)
        {
            try
            {
                UdpConn conn = null;

                // The connection is looked up under the lock, but the send happens outside it, so
                // sends do not block listener creation or Close.
                lock (sm_syncRoot)
                {
                    if (sm_connections.ContainsKey(m_locAddr))
                    {
                        conn = sm_connections[m_locAddr];
                    }
                }

                if (remAddr == null)
                {
                    conn.Send(data, offset, size);
                }
                else
                {
                    conn.SendTo(data, offset, size, remAddr);
                }
            }
            catch
            {
                LOG.ERROR("Failed to send UDP data for {0}", m_locAddr);
            }
        }

        public void Send(byte[] data, int offset, int size)
        {
            try
            {
                UdpConn conn = null;

                lock (sm_syncRoot)
                {
                    if (sm_connections.ContainsKey(m_locAddr))
                    {
                        conn = sm_connections[m_locAddr];
                    }
                }

                if (m_remoteAddr == null)
                {
                    conn.Send(data, offset, size);
                }
                else
                {
                    conn.SendTo(data, offset, size, m_remoteAddr);
                }
            }
            catch
            {
                LOG.ERROR("Failed to send UDP data for {0}", m_locAddr);
            }
        }

        public void Send(byte[] data)
        {
            try
            {
                UdpConn conn = null;

                lock (sm_syncRoot)
                {
                    if (sm_connections.ContainsKey(m_locAddr))
                    {
                        conn = sm_connections[m_locAddr];
                    }
                }

                if (m_remoteAddr == null)
                {
                    conn.Send(data);
                }
                else
                {
                    conn.SendTo(data, m_remoteAddr);
                }
            }
            catch
            {
                LOG.ERROR("Failed to send UDP data for {0}", m_locAddr);
            }
        }
        #endregion

        public void Close()
        {
            lock (sm_syncRoot)
            {
                // This listener's callback is removed, and its list with it once empty.
                KeyValuePair<NetNode, NetNode> kvp = new KeyValuePair<NetNode, NetNode>(m_locAddr, new NetNode(IPAddress.Any, m_remoteAddr.Port));
                if (sm_callbacks.ContainsKey(kvp))
                {
                    List<RxDataHandler> val = sm_callbacks[kvp];
                    lock (val)
                    {
                        val.Remove(m_callback);
                        if (val.Count == 0)
                        {
                            sm_callbacks.Remove(kvp);
                        }
                    }
                }

                if (sm_connectionUsers.ContainsKey(m_locAddr))
                {
                    sm_connectionUsers[m_locAddr]--;

                    // The shared connection is closed only when its last user leaves.
                    if (sm_connectionUsers[m_locAddr] <= 0)
                    {
                        sm_connections[m_locAddr].Close();
                        sm_connections.Remove(m_locAddr);
                        sm_connectionUsers.Remove(m_locAddr);
                    }
                }
                
            }
        }

        #region Data Processing
        
        private void OnDataReceived(byte[] buffer, int offset, int count, DateTime utcTimestamp, object remote)
        {
            // Packets with no sender endpoint cannot be routed by port, so they are dropped.
            if (!(remote is EndPoint))
            {
                return;
            }
            
            // Receipt of data, call the callback
            DataReceived(buffer, offset, count, utcTimestamp, m_locAddr, new NetNode(remote as EndPoint));
        }

        /// <summary>
        /// Callback from processing data
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="utcTimestamp"></param>
        /// <param name="local"></param>
        /// <param name="remote"></param>
        private static void DataReceived(byte[] buffer, int offset, int count, DateTime utcTimestamp, NetNode local, NetNode remote)
        {
            // The lookup uses the same key shape as the constructor: the local address plus the
            // sender's port with any IP.
            KeyValuePair<NetNode, NetNode> kvp = new KeyValuePair<NetNode, NetNode>(local, new NetNode(IPAddress.Any, remote.Port));
            List<RxDataHandler> val = null;

            lock(sm_syncRoot)
            {
                if (!sm_callbacks.ContainsKey(kvp))
                {
                    return;
                }
                val = sm_callbacks[kvp];
            }

            // Callbacks run on a copy taken under the list lock, not under the lock itself, so a
            // callback may send or construct a UDPListener, which take sm_syncRoot first.
            RxDataHandler[] callbacks;
            lock(val)
            {
                callbacks = val.ToArray();
            }
            foreach (RxDataHandler callback in callbacks)
            {
                try
                {
                    // Each callback is isolated, so one that throws does not stop the others
                    // from receiving the packet.
                    callback(buffer, offset, count, utcTimestamp);
                }
                catch (Exception e)
                {
                    LOG.ERROR("Error sending data from {0} to handler: {1}", remote.Address, e.ToString());
                }
            }
        }

        #endregion

        
    }
}
