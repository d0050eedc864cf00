using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using Galvoza.Core;
using Galvoza.Core.DataConn;
using Galvoza.Core.Utilities;

namespace CyneTro.Messaging
{
	internal class MessageManager : BaseDisposable
	{
		/// <summary>
		/// Used for the multicast group, the local multicast listener and the UDP firewall opening
		/// alike.
		/// </summary>
		public const int DEFAULT_PORT					= 52055;
		private const int TCP_SEND_TIMEOUT				= 15000;

		private static MessageManager sm_instance;
		private static object sm_lock					= new object();

		private MulticastConn m_mcastConn;
		private EventHandler<DiscoveredEventArgs> m_discovered;
		private EventHandler<AliveEventArgs> m_alive;
		private EventHandler<EventEventArgs> m_event;

		private Dictionary<NetNode, TcpConn> m_tcpConnections;
		private Dictionary<IPAddress, MessageCallback> m_pending;

		private string m_token;
		private object m_lock = new object();



		/// <summary>
		/// Creation happens under sm_lock so concurrent first calls build one manager; the first
		/// caller pays for the firewall change and socket setup.
		/// </summary>
		public static MessageManager GetInstance() {
			lock(sm_lock) {
				if(sm_instance == null) {
					sm_instance = new MessageManager();
				}
			}
			return sm_instance;
		}


		//***********************************************************************


		public event EventHandler<DiscoveredEventArgs> Discovered {
			// The handler is stored as given, so removing an equal delegate, one for the same
			// target and method, removes it.
			add { m_discovered += value; }
			remove { m_discovered -= value; }
		}

		public event EventHandler<AliveEventArgs> Alive {
			add { m_alive += value; }
			remove { m_alive -= value; }
		}

		public event EventHandler<EventEventArgs> Event {
			add { m_event += value; }
			remove { m_event -= value; }
		}

		internal string Token
		{
			get { return m_token; }
		}


		//***********************************************************************


		private MessageManager() {
			// Any failure inside OpenPorts is swallowed, so construction goes on without a
			// firewall rule.
			OpenPorts();

			// okay, now set us up
			m_tcpConnections = new Dictionary<NetNode, TcpConn>();
			m_mcastConn = new MulticastConn(new NetNode("239.255.0.55", DEFAULT_PORT), new NetNode(IPAddress.Any, DEFAULT_PORT));
			m_mcastConn.Receive(OnReceiveData);
			m_pending = new Dictionary<System.Net.IPAddress, MessageCallback>();
		}

		private void OnReceiveData(byte[] data, int offset, int length, DateTime timestamp, object remote) {
			NetNode from = null;
			RLCPMessage mess = null;
			string key = string.Empty;

			// Any failure leaves mess null and is handled below; if the endpoint cannot be
			// converted, from also stays null and key empty.
			try {
				from = new NetNode(remote as System.Net.EndPoint);
				mess = RLCPMessage.Create(data);
				key = GetKey(from);
			}
			catch { }
			

			// Unparseable data ends the sender's pending wait by calling its callback with null.
			if(mess == null) {
				MessageReply.AbortReply(from);
				return;
			}

			switch(mess.Command) {
				case RLCPCmd.Discover: {
					// Only replies raise Discovered; other discover messages are dropped without
					// touching any pending wait.
					if(mess.CommandType != RLCPCmdType.Reply) return;
					RLCPDiscoverReply reply = mess as RLCPDiscoverReply;
					global::CyneTro.Logging.LOG.DEBUG("Discovered: {0}", reply.Name);
					if(m_discovered != null) {
						DiscoveredEventArgs ev = new DiscoveredEventArgs(key, reply.MACAddress, reply.DeviceAddress, reply.Name, reply.Group, reply.Firmware, reply.UpTime, reply.ModelName);
						m_discovered(this, ev);
					}
					break;
				}
				case RLCPCmd.Alive: {
					if(mess.CommandType != RLCPCmdType.Notifiction) {
						return;
					}
					RLCPAliveNotify reply = mess as RLCPAliveNotify;
					global::CyneTro.Logging.LOG.DEBUG("Alive from: {0}", reply.Name);
					if(m_alive != null) {
						AliveEventArgs ev = new AliveEventArgs(key, reply.Name, reply.Group, reply.PhotocellState, reply.ExternalState);
						m_alive(this, ev);
					}
					break;
				}
				case RLCPCmd.Event: {
					if(mess.CommandType != RLCPCmdType.Notifiction) {
						return;
					}
					RLCPEventNotify reply = mess as RLCPEventNotify;
					global::CyneTro.Logging.LOG.DEBUG("Event from: {0}", key);
					if(m_event != null) {
						EventEventArgs ev = new EventEventArgs(key, reply.TrigSource, reply.State, reply.Mode, reply.Power, reply.Duration, reply.Group);
						m_event(this, ev);
					}
					break;
				}
				// Every other command counts as the reply to a TCP request and completes that
				// sender's wait; with none pending it is dropped.
				default: {
					MessageReply.CompleteReply(from, mess);
					break;
				}
			}
		}


		private string GetKey(NetNode from) {
			try {
				string key = from.ToString();
				key = key.Replace(".", "");
				key = key.Substring(0, key.IndexOf(':'));
				return key;
			} catch {
				return Guid.NewGuid().ToString();
			}
		}

		/// <summary>
		/// A cached connection that is disposed or disposing is removed and the method calls
		/// itself, which then takes the connect branch; the re-entrant lock allows this.
		/// </summary>
		private TcpConn GetConnection(NetNode dest) {
			lock(SyncRoot) {
				TcpConn conn = null;
				if(m_tcpConnections.ContainsKey(dest))
				{
					conn = m_tcpConnections[dest];
					if(conn.IsDisposed || conn.IsDisposing)
					{
						m_tcpConnections.Remove(dest);
						conn = GetConnection(dest);
					}
				}
				else
				{
					try
					{
						conn = new TcpConn("TCP:" + dest);
						conn.RequirePingSuccess = false;
						conn.Connect(dest);
						// Receiving into OnReceiveData lets TCP replies reach the same parser as
						// multicast traffic; the connection is cached only after this succeeds.
						conn.StartReceive(OnReceiveData);
					}
					catch
					{
						// On a failed connect the connection is neither cached nor kept, and the
						// caller gets the error.
						if(conn != null)
						{
							conn.Close();
						}
						throw;
					}

					m_tcpConnections.Add(dest, conn);
				}
				return conn;
			}
		}

		
		//***********************************************************************


		public void SetToken(string token) {
			m_token = token;
		}

		/// <summary>
		/// Multicast messages are serialised with an empty byte array, while the TCP overload
		/// passes the destination's address bytes.
		/// </summary>
		public void Send(RLCPMessage mess) {
			Send(mess.Serialise(new byte[0]));
		}

		public void Send(byte[] buff) {
			Send(buff, 0, buff.Length);
		}

		public void Send(byte[] buff, int offset, int length) {
			m_mcastConn.Send(buff, offset, length);
		}



		public void Send(NetNode dest, RLCPMessage mess, MessageCallback reply) {
			Send(dest, mess.Serialise(dest.Address.GetAddressBytes()), reply);
		}

		public void Send(NetNode dest, byte[] buff, MessageCallback reply) {
			Send(dest, buff, 0, buff.Length, reply);
		}

		/// <summary>
		/// Order matters: a failed connect throws before any wait exists, and the wait is
		/// registered before sending so a fast reply finds it. If a wait for dest is already
		/// pending, nothing is sent; if the send fails, the wait ends after 10 s with a null
		/// callback.
		/// </summary>
		public void Send(NetNode dest, byte[] buff, int offset, int length, MessageCallback reply) {
			TcpConn connection = GetConnection(dest);

			if(reply != null) {
				MessageReply.WaitForReply(dest, reply);
			}

			connection.Send(buff, offset, length, TCP_SEND_TIMEOUT);
		}


		//***********************************************************************


		protected override void Dispose(bool disposing) {
			// a later GetInstance builds a new manager, so Initialise after Shutdown works again
			lock(sm_lock) {
				sm_instance = null;
			}
			m_mcastConn.Close();

			foreach (TcpConn value in m_tcpConnections.Values.ToArray())
			{
				value.Close();
				((IDisposable)value).Dispose();
			}
		}


		/// <summary>
		/// Adds a global UDP opening for DEFAULT_PORT to the current Windows Firewall profile
		/// through its COM objects; a missing COM class, missing rights or any other error is
		/// ignored.
		/// </summary>
		private void OpenPorts() {
			try {
				var netFwMgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWMgr", true));
				var openPort = (NetFwTypeLib.INetFwOpenPort)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWOpenPort"));
				openPort.Port = DEFAULT_PORT;
				openPort.Protocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
				openPort.Name = "Telronex Discovery Protocol";
				netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(openPort);
			} catch { }
		}
	}
}
