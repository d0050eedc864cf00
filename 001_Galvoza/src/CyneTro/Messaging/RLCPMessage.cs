using System;
using System.IO;
using System.Net;
using System.Text;
using Galvoza.Core.Utilities;

namespace CyneTro.Messaging
{
	/// <summary>
	/// One RLCP message. On the wire, all numbers big-endian:
	/// "RLCP", version, command, command type, sequence id (2), sender address (4), sender port
	/// (2), token digest (32), body length (2), then the body that each message class writes.
	/// </summary>
	internal abstract class RLCPMessage
	{
		public const int HEADER_SIZE = 49;
		private const byte VERSION = 1;
		private const int DIGEST_SIZE = 32;
		private static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("RLCP");

		public RLCPCmd Command { get; private set; }
		public RLCPCmdType CommandType { get; private set; }
		public ushort SequenceId { get; private set; }
		public IPAddress SenderAddress { get; private set; }
		public int SenderPort { get; private set; }

		/// <summary>
		/// The digest a received message came with; see MakeDigest.
		/// </summary>
		public byte[] TokenDigest { get; private set; }


		protected RLCPMessage(RLCPCmd cmd, RLCPCmdType type) {
			Command = cmd;
			CommandType = type;
			SenderAddress = IPAddress.Any;
		}

		protected RLCPMessage(RLCPCmd cmd, RLCPCmdType type, ushort id, IPAddress addr, int port) : this(cmd, type) {
			SequenceId = id;
			SenderAddress = addr;
			SenderPort = port;
		}


		/// <summary>
		/// The security token digest: an HMAC of the destination bytes keyed by the token (empty
		/// when none), so a unit that knows its token and the address it was reached on can check it.
		/// </summary>
		public static byte[] MakeDigest(string token, byte[] destination) {
			DataHasher hasher = new DataHasher(DataHasher.SHA256, token ?? string.Empty);
			hasher.AddData(destination, 0, destination.Length);
			return hasher.Complete();
		}

		/// <summary>
		/// The whole size of the message whose header starts data.
		/// </summary>
		public static int MessageSize(byte[] data) {
			if(data == null || data.Length < HEADER_SIZE) {
				throw new InvalidDataException("Not a whole RLCP header");
			}
			for(int i = 0; i < MAGIC.Length; i++) {
				if(data[i] != MAGIC[i]) {
					throw new InvalidDataException("Not an RLCP message");
				}
			}
			if(data[4] != VERSION) {
				throw new InvalidDataException("Unknown RLCP version");
			}
			return HEADER_SIZE + ((data[HEADER_SIZE - 2] << 8) | data[HEADER_SIZE - 1]);
		}

		/// <summary>
		/// Reads the message at the start of data; whatever follows it is ignored.
		/// </summary>
		public static RLCPMessage Create(byte[] data) {
			int size = MessageSize(data);
			if(data.Length < size) {
				throw new InvalidDataException("Not a whole RLCP message");
			}

			RLCPMessage mess = New((RLCPCmd)data[5], (RLCPCmdType)data[6]);
			Reader r = new Reader(data, 7, size);
			mess.SequenceId = r.ReadUInt16();
			mess.SenderAddress = r.ReadAddress();
			mess.SenderPort = r.ReadUInt16();
			mess.TokenDigest = r.ReadBytes(DIGEST_SIZE);
			r.ReadUInt16();
			mess.ReadBody(r);
			return mess;
		}

		private static RLCPMessage New(RLCPCmd cmd, RLCPCmdType type) {
			switch(type) {
				case RLCPCmdType.Request:
					switch(cmd) {
						case RLCPCmd.Discover: return new RLCPDiscover();
						case RLCPCmd.Alive: return new RLCPAlive();
						case RLCPCmd.GetStatus: return new RLCPGetStatus();
						case RLCPCmd.GetParam: return new RLCPGetParam();
						case RLCPCmd.SetParam: return new RLCPSetParam();
						case RLCPCmd.Control: return new RLCPControl();
						case RLCPCmd.LightControl: return new RLCPLightControl();
						case RLCPCmd.RelayControl: return new RLCPRelayControl();
						case RLCPCmd.DeterControl: return new RLCPDeterControl();
						case RLCPCmd.BoostControl: return new RLCPBoostControl();
						case RLCPCmd.NetConfig: return new RLCPNetConfig();
					}
					break;
				case RLCPCmdType.Reply:
					switch(cmd) {
						case RLCPCmd.Discover: return new RLCPDiscoverReply();
						case RLCPCmd.GetStatus: return new RLCPGetStatusReply();
						case RLCPCmd.GetParam: return new RLCPGetParamReply();
						case RLCPCmd.SetParam: return new RLCPSetParamReply();
						case RLCPCmd.Control:
						case RLCPCmd.LightControl:
						case RLCPCmd.RelayControl:
						case RLCPCmd.DeterControl:
						case RLCPCmd.BoostControl:
							return new RLCPControlReply(cmd);
					}
					break;
				case RLCPCmdType.Notifiction:
					switch(cmd) {
						case RLCPCmd.Alive: return new RLCPAliveNotify();
						case RLCPCmd.Event: return new RLCPEventNotify();
					}
					break;
			}
			throw new InvalidDataException(string.Format("Unknown RLCP command {0} of type {1}", cmd, type));
		}

		/// <summary>
		/// Writes the message with the token the manager holds.
		/// </summary>
		public byte[] Serialise(byte[] destination) {
			return Serialise(destination, MessageManager.GetInstance().Token);
		}

		public byte[] Serialise(byte[] destination, string token) {
			Writer body = new Writer();
			WriteBody(body);
			byte[] bodyBytes = body.ToArray();

			Writer w = new Writer();
			w.Write(MAGIC);
			w.Write(VERSION);
			w.Write((byte)Command);
			w.Write((byte)CommandType);
			w.Write(SequenceId);
			w.Write(SenderAddress);
			w.Write((ushort)SenderPort);
			w.Write(MakeDigest(token, destination));
			w.Write(checked((ushort)bodyBytes.Length));
			w.Write(bodyBytes);
			return w.ToArray();
		}

		/// <summary>
		/// Writes the message's own fields; a message with none writes no body.
		/// </summary>
		protected virtual void WriteBody(Writer w) { }

		protected virtual void ReadBody(Reader r) { }


		/// <summary>
		/// Builds a message, big-endian.
		/// </summary>
		protected internal sealed class Writer
		{
			private readonly MemoryStream m_stream = new MemoryStream();

			public byte[] ToArray() {
				return m_stream.ToArray();
			}

			public void Write(byte[] bytes) {
				m_stream.Write(bytes, 0, bytes.Length);
			}

			public void Write(byte value) {
				m_stream.WriteByte(value);
			}

			public void Write(bool value) {
				Write((byte)(value ? 1 : 0));
			}

			public void Write(ushort value) {
				Write((byte)(value >> 8));
				Write((byte)value);
			}

			public void Write(uint value) {
				Write((ushort)(value >> 16));
				Write((ushort)value);
			}

			public void Write(IPAddress addr) {
				Write((addr ?? IPAddress.Any).GetAddressBytes());
			}

			/// <summary>
			/// A length, then the bytes; null is written as empty.
			/// </summary>
			public void WriteBlock(byte[] bytes) {
				bytes = bytes ?? new byte[0];
				Write(checked((ushort)bytes.Length));
				Write(bytes);
			}

			public void Write(string value) {
				WriteBlock(Encoding.UTF8.GetBytes(value ?? string.Empty));
			}

			/// <summary>
			/// A parameter value: a type code, then the value, so that it is read back as the
			/// same type.
			/// </summary>
			public void WriteValue(object value) {
				if(value == null) {
					Write((byte)TypeCode.Empty);
				} else if(value is bool) {
					Write((byte)TypeCode.Boolean);
					Write((bool)value);
				} else if(value is byte) {
					Write((byte)TypeCode.Byte);
					Write((byte)value);
				} else if(value is int) {
					Write((byte)TypeCode.Int32);
					Write((uint)(int)value);
				} else if(value is uint) {
					Write((byte)TypeCode.UInt32);
					Write((uint)value);
				} else if(value is string) {
					Write((byte)TypeCode.String);
					Write((string)value);
				} else {
					throw new ArgumentException(string.Format("RLCP cannot carry a {0} value", value.GetType()));
				}
			}
		}

		/// <summary>
		/// Reads a message, big-endian, and refuses to read past its end.
		/// </summary>
		protected internal sealed class Reader
		{
			private readonly byte[] m_data;
			private readonly int m_end;
			private int m_pos;

			public Reader(byte[] data, int offset, int end) {
				m_data = data;
				m_pos = offset;
				m_end = end;
			}

			public byte[] ReadBytes(int count) {
				if(m_pos + count > m_end) {
					throw new InvalidDataException("RLCP message is shorter than its fields");
				}
				byte[] ret = new byte[count];
				Array.Copy(m_data, m_pos, ret, 0, count);
				m_pos += count;
				return ret;
			}

			public byte ReadByte() {
				return ReadBytes(1)[0];
			}

			public bool ReadBool() {
				return ReadByte() != 0;
			}

			public ushort ReadUInt16() {
				byte[] b = ReadBytes(2);
				return (ushort)((b[0] << 8) | b[1]);
			}

			public uint ReadUInt32() {
				return ((uint)ReadUInt16() << 16) | ReadUInt16();
			}

			public IPAddress ReadAddress() {
				return new IPAddress(ReadBytes(4));
			}

			public byte[] ReadBlock() {
				return ReadBytes(ReadUInt16());
			}

			public string ReadString() {
				return Encoding.UTF8.GetString(ReadBlock());
			}

			public object ReadValue() {
				TypeCode type = (TypeCode)ReadByte();
				switch(type) {
					case TypeCode.Empty: return null;
					case TypeCode.Boolean: return ReadBool();
					case TypeCode.Byte: return ReadByte();
					case TypeCode.Int32: return (int)ReadUInt32();
					case TypeCode.UInt32: return ReadUInt32();
					case TypeCode.String: return ReadString();
				}
				throw new InvalidDataException(string.Format("Unknown RLCP value type {0}", type));
			}
		}
	}
}
