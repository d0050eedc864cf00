// Stand-in for a real lighting and deterrent unit, which is a device and is not rebuilt here. It
// answers RLCP for one unit on this machine only: Discover and Alive on the multicast group, the
// requests on its own TCP port, and NetConfig for its own MAC. Every answer comes from its state
// and from what it was sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyneTro;
using CyneTro.Messaging;
using Galvoza.Core.Utilities;

namespace UnitStandIn
{
	public class Unit : IDisposable
	{
		public const int PORT = 52055;
		public static readonly IPAddress GROUP = IPAddress.Parse("239.255.0.55");

		private readonly byte[] m_mac;
		private readonly string m_token;
		private readonly DateTime m_started = DateTime.UtcNow;
		private readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
		private readonly object m_lock = new object();

		private IPAddress m_address;
		private Socket m_mcast;
		private Socket m_sender;
		private TcpListener m_listener;
		private volatile bool m_stopped;

		private uint m_power;
		private bool m_light;
		private bool m_relay;

		public Unit(IPAddress address, byte[] mac, string name, string group, string token) {
			m_address = address;
			m_mac = mac;
			m_token = token ?? string.Empty;

			foreach(string prm in RTConst.PARAMS.ToList()) {
				if(prm.EndsWith("_SOFTSTART")) {
					m_params[prm] = false;
				} else if(prm.EndsWith("_DURATION")) {
					m_params[prm] = 60u;
				} else if(prm.EndsWith("_POWER")) {
					m_params[prm] = 100u;
				} else if(prm.EndsWith("_MODE")) {
					m_params[prm] = 1u;
				}
			}
			m_params[RTConst.PARAMS.NET_ADDR] = ToInt(address);
			m_params[RTConst.PARAMS.NET_SUBNET] = ToInt(IPAddress.Parse("255.0.0.0"));
			m_params[RTConst.PARAMS.NET_GATEWAY] = ToInt(IPAddress.Any);
			m_params[RTConst.PARAMS.NET_DHCP] = false;
			m_params[RTConst.PARAMS.NET_PORT] = PORT;
			m_params[RTConst.PARAMS.NET_MCAST] = ToInt(GROUP);
			m_params[RTConst.PARAMS.DEV_FIRMWARE] = "1.0 (stand-in)";
			m_params[RTConst.PARAMS.DEV_NODENAME] = name;
			m_params[RTConst.PARAMS.DEV_GROUPNAME] = group;
			m_params[RTConst.PARAMS.DEV_LOCALTRIG] = false;
			m_params[RTConst.PARAMS.DEV_TOKEN] = m_token;
		}

		public IPAddress Address {
			get { return m_address; }
		}

		/// <summary>
		/// Joins the group and listens on the unit's address; the unit answers once this returns.
		/// </summary>
		public void Start() {
			// the library's own code logs through it
			CyneTro.CyneTro.InitailiseLogging();
			m_mcast = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			m_mcast.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			m_mcast.Bind(new IPEndPoint(IPAddress.Any, PORT));
			m_mcast.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(GROUP, IPAddress.Any));
			BindSender();
			Listen(m_address);
			Run(ReceiveMulticast);
		}

		public void Dispose() {
			m_stopped = true;
			m_mcast.Close();
			m_sender.Close();
			m_listener.Stop();
		}

		private static int ToInt(IPAddress addr) {
			return BitConverter.ToInt32(addr.GetAddressBytes(), 0);
		}

		private static void Run(ThreadStart work) {
			new Thread(work) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Multicasts go out from the unit's own address, so receivers see which unit sent them.
		/// </summary>
		private void BindSender() {
			m_sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			m_sender.Bind(new IPEndPoint(m_address, 0));
		}

		private void Listen(IPAddress addr) {
			TcpListener listener = new TcpListener(addr, PORT);
			listener.Start();
			m_listener = listener;
			Run(() => Accept(listener));
		}

		private void Accept(TcpListener listener) {
			try {
				while(true) {
					TcpClient client = listener.AcceptTcpClient();
					Run(() => Serve(client));
				}
			} catch(Exception) {
				// the listener was stopped
			}
		}

		private void Serve(TcpClient client) {
			using(client) {
				try {
					NetworkStream stream = client.GetStream();
					while(!m_stopped) {
						byte[] header = ReadExactly(stream, RLCPMessage.HEADER_SIZE);
						byte[] mess = new byte[RLCPMessage.MessageSize(header)];
						Array.Copy(header, mess, header.Length);
						ReadExactly(stream, mess, header.Length);

						byte[] reply = Handle(RLCPMessage.Create(mess), m_address.GetAddressBytes());
						if(reply != null) {
							stream.Write(reply, 0, reply.Length);
						}
					}
				} catch(Exception) {
					// the caller went away or sent something that is not RLCP
				}
			}
		}

		private static byte[] ReadExactly(Stream stream, int count) {
			byte[] buff = new byte[count];
			ReadExactly(stream, buff, 0);
			return buff;
		}

		private static void ReadExactly(Stream stream, byte[] buff, int offset) {
			while(offset < buff.Length) {
				int read = stream.Read(buff, offset, buff.Length - offset);
				if(read == 0) {
					throw new EndOfStreamException();
				}
				offset += read;
			}
		}

		private void ReceiveMulticast() {
			byte[] buff = new byte[2048];
			while(!m_stopped) {
				try {
					int read = m_mcast.Receive(buff);
					byte[] mess = new byte[read];
					Array.Copy(buff, mess, read);
					RLCPMessage request = RLCPMessage.Create(mess);
					if(request.CommandType == RLCPCmdType.Request) {
						Handle(request, new byte[0]);
					}
				} catch(Exception) {
					// not RLCP, or the socket was closed
				}
			}
		}

		private void Multicast(RLCPMessage mess) {
			byte[] data = mess.Serialise(new byte[0], m_token);
			m_sender.SendTo(data, new IPEndPoint(GROUP, PORT));
		}

		/// <summary>
		/// A unit with a token takes changes only from a caller whose digest was made with it.
		/// </summary>
		private bool Allowed(RLCPMessage request, byte[] destination) {
			return m_token.Length == 0 || DataHasher.Compare(request.TokenDigest, RLCPMessage.MakeDigest(m_token, destination));
		}

		/// <summary>
		/// Answers one request; the result is the reply to send back on the connection, if any.
		/// </summary>
		private byte[] Handle(RLCPMessage request, byte[] destination) {
			lock(m_lock) {
				ushort id = request.SequenceId;
				RLCPMessage reply = null;
				switch(request.Command) {
					case RLCPCmd.Discover:
						Multicast(new RLCPDiscoverReply(id, m_address, PORT, m_mac, m_address, (string)m_params[RTConst.PARAMS.DEV_NODENAME],
							(string)m_params[RTConst.PARAMS.DEV_GROUPNAME], (string)m_params[RTConst.PARAMS.DEV_FIRMWARE], UpTime, "Stand-in unit"));
						break;
					case RLCPCmd.Alive:
						Multicast(new RLCPAliveNotify(id, m_address, PORT, (string)m_params[RTConst.PARAMS.DEV_NODENAME],
							(string)m_params[RTConst.PARAMS.DEV_GROUPNAME], false, m_relay));
						break;
					case RLCPCmd.GetStatus:
						reply = new RLCPGetStatusReply(id, m_address, PORT, m_light ? m_power : 0, true, m_light);
						break;
					case RLCPCmd.GetParam:
						reply = new RLCPGetParamReply(id, m_address, PORT, ((RLCPGetParam)request).Name, GetParam(((RLCPGetParam)request).Name));
						break;
					case RLCPCmd.SetParam:
						reply = new RLCPSetParamReply(id, m_address, PORT, SetParam((RLCPSetParam)request, destination));
						break;
					case RLCPCmd.NetConfig:
						NetConfig((RLCPNetConfig)request, destination);
						break;
					default:
						reply = new RLCPControlReply(request.Command, id, m_address, PORT, Control(request, destination));
						break;
				}
				return reply == null ? null : reply.Serialise(new byte[0], m_token);
			}
		}

		private uint UpTime {
			get { return (uint)(DateTime.UtcNow - m_started).TotalSeconds; }
		}

		private object GetParam(string name) {
			if(name == RTConst.PARAMS.DEV_UPTIME) {
				return (int)UpTime;
			}
			object value;
			m_params.TryGetValue(name, out value);
			return value;
		}

		private RLCPResult SetParam(RLCPSetParam request, byte[] destination) {
			if(!Allowed(request, destination) || !m_params.ContainsKey(request.Name) || request.Value == null) {
				return RLCPResult.Failure;
			}
			m_params[request.Name] = request.Value;
			return RLCPResult.Success;
		}

		private RLCPResult Control(RLCPMessage request, byte[] destination) {
			if(!Allowed(request, destination)) {
				return RLCPResult.Failure;
			}

			RLCPMode mode;
			RLCPState state;
			uint duration;
			switch(request.Command) {
				case RLCPCmd.LightControl: {
					RLCPLightControl light = (RLCPLightControl)request;
					mode = RLCPMode.Light;
					state = light.State;
					duration = light.Time;
					m_power = light.Power;
					break;
				}
				case RLCPCmd.RelayControl: {
					RLCPRelayControl relay = (RLCPRelayControl)request;
					mode = RLCPMode.Relay;
					state = relay.State;
					duration = relay.Time;
					break;
				}
				case RLCPCmd.DeterControl: {
					RLCPDeterControl deter = (RLCPDeterControl)request;
					mode = RLCPMode.Deterrent;
					state = deter.State;
					duration = deter.Time;
					break;
				}
				case RLCPCmd.BoostControl:
					// boost runs the light at the unit's own manual settings
					mode = RLCPMode.Boost;
					state = RLCPState.On;
					duration = (uint)m_params[RTConst.PARAMS.MAN_DURATION];
					m_power = (uint)m_params[RTConst.PARAMS.MAN_POWER];
					break;
				default: {
					RLCPControl control = (RLCPControl)request;
					mode = (RLCPMode)control.Function;
					state = control.State;
					duration = control.Y;
					if(mode == RLCPMode.Light || mode == RLCPMode.Boost) {
						m_power = control.X;
					}
					break;
				}
			}

			bool on = state == RLCPState.On;
			if(mode == RLCPMode.Relay) {
				m_relay = on;
			} else if(mode != RLCPMode.Deterrent) {
				m_light = on;
			}

			Multicast(new RLCPEventNotify(request.SequenceId, m_address, PORT, RLCPSource.Telemetry, state, mode,
				m_light ? m_power : 0, duration, (string)m_params[RTConst.PARAMS.DEV_GROUPNAME]));
			return RLCPResult.Success;
		}

		private void NetConfig(RLCPNetConfig request, byte[] destination) {
			if(!DataHasher.Compare(request.MACAddress, m_mac) || !Allowed(request, destination)) {
				return;
			}

			m_params[RTConst.PARAMS.NET_DHCP] = request.DHCP;
			if(request.DHCP) {
				// there is no DHCP server here, so the unit keeps its address
				return;
			}
			m_params[RTConst.PARAMS.NET_ADDR] = ToInt(request.Address);
			m_params[RTConst.PARAMS.NET_SUBNET] = ToInt(request.Mask);
			m_params[RTConst.PARAMS.NET_GATEWAY] = ToInt(request.Gateway);

			if(request.Address.Equals(m_address)) {
				return;
			}
			try {
				TcpListener old = m_listener;
				Listen(request.Address);
				old.Stop();
				m_address = request.Address;
				m_sender.Close();
				BindSender();
			} catch(SocketException ex) {
				Console.WriteLine("Unit cannot move to {0}: {1}", request.Address, ex.Message);
			}
		}
	}
}
