/*
 * Reply and notification messages that units send back, each a subclass of RLCPMessage.
 * RLCPMessage.Create picks a class by command and type, builds it with the internal parameterless
 * constructor, then lets ReadBody fill the properties from the body. The public constructors build
 * a message to send, and Serialise calls WriteBody after writing the header. The body carries no
 * field tags, so each WriteBody and its ReadBody must handle the same fields in the same order and
 * widths. Parameter and result replies reuse the shared bodies of RLCPParamValue and
 * RLCPResultReply.
 */
using System.Net;

namespace CyneTro.Messaging
{
	/// <summary>
	/// A unit's answer to a Discover. UpTime is in whole seconds.
	/// </summary>
	internal class RLCPDiscoverReply : RLCPMessage
	{
		/// <summary>
		/// Written as a length-prefixed block, so a MAC of any length is carried unchanged.
		/// </summary>
		public byte[] MACAddress { get; private set; }
		public IPAddress DeviceAddress { get; private set; }
		public string Name { get; private set; }
		public string Group { get; private set; }
		public string Firmware { get; private set; }
		public uint UpTime { get; private set; }
		public string ModelName { get; private set; }

		internal RLCPDiscoverReply() : base(RLCPCmd.Discover, RLCPCmdType.Reply) { }

		public RLCPDiscoverReply(ushort id, IPAddress addr, int port, byte[] mac, IPAddress devAddr, string name, string group, string firmware, uint uptime, string modelName) : base(RLCPCmd.Discover, RLCPCmdType.Reply, id, addr, port) {
			MACAddress = mac;
			DeviceAddress = devAddr;
			Name = name;
			Group = group;
			Firmware = firmware;
			UpTime = uptime;
			ModelName = modelName;
		}

		/// <summary>
		/// Strings go out as a two-byte length and UTF-8 bytes, with null written as empty, so a
		/// null Name comes back as an empty string. A null DeviceAddress goes out as 0.0.0.0. For
		/// example, a Name of "A" takes the three bytes 00 01 41.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.WriteBlock(MACAddress);
			w.Write(DeviceAddress);
			w.Write(Name);
			w.Write(Group);
			w.Write(Firmware);
			w.Write(UpTime);
			w.Write(ModelName);
		}

		/// <summary>
		/// Mirrors WriteBody field by field. A body cut short makes the Reader throw
		/// InvalidDataException out of Create, so later properties are never left half read.
		/// </summary>
		protected override void ReadBody(Reader r) {
			MACAddress = r.ReadBlock();
			DeviceAddress = r.ReadAddress();
			Name = r.ReadString();
			Group = r.ReadString();
			Firmware = r.ReadString();
			UpTime = r.ReadUInt32();
			ModelName = r.ReadString();
		}
	}

	internal class RLCPAliveNotify : RLCPMessage
	{
		public string Name { get; private set; }
		public string Group { get; private set; }
		public bool PhotocellState { get; private set; }
		public bool ExternalState { get; private set; }

		internal RLCPAliveNotify() : base(RLCPCmd.Alive, RLCPCmdType.Notifiction) { }

		public RLCPAliveNotify(ushort id, IPAddress addr, int port, string name, string group, bool photocell, bool external) : base(RLCPCmd.Alive, RLCPCmdType.Notifiction, id, addr, port) {
			Name = name;
			Group = group;
			PhotocellState = photocell;
			ExternalState = external;
		}

		/// <summary>
		/// Each bool is one byte, 1 or 0; on reading, any nonzero byte counts as true.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write(Name);
			w.Write(Group);
			w.Write(PhotocellState);
			w.Write(ExternalState);
		}

		protected override void ReadBody(Reader r) {
			Name = r.ReadString();
			Group = r.ReadString();
			PhotocellState = r.ReadBool();
			ExternalState = r.ReadBool();
		}
	}

	/// <summary>
	/// Sent by a unit when one of its outputs was triggered.
	/// </summary>
	internal class RLCPEventNotify : RLCPMessage
	{
		public RLCPSource TrigSource { get; private set; }
		public RLCPState State { get; private set; }
		public RLCPMode Mode { get; private set; }
		public uint Power { get; private set; }
		public uint Duration { get; private set; }
		public string Group { get; private set; }

		internal RLCPEventNotify() : base(RLCPCmd.Event, RLCPCmdType.Notifiction) { }

		public RLCPEventNotify(ushort id, IPAddress addr, int port, RLCPSource source, RLCPState state, RLCPMode mode, uint power, uint duration, string group) : base(RLCPCmd.Event, RLCPCmdType.Notifiction, id, addr, port) {
			TrigSource = source;
			State = state;
			Mode = mode;
			Power = power;
			Duration = duration;
			Group = group;
		}

		/// <summary>
		/// Each enum is one byte, and Power and Duration are four bytes each, big-endian. A Group
		/// of "G1" therefore gives a body of 3 + 8 + 4 = 15 bytes.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write((byte)TrigSource);
			w.Write((byte)State);
			w.Write((byte)Mode);
			w.Write(Power);
			w.Write(Duration);
			w.Write(Group);
		}

		/// <summary>
		/// The enum casts are unchecked: a byte with no named member yields an unnamed enum value
		/// rather than an exception.
		/// </summary>
		protected override void ReadBody(Reader r) {
			TrigSource = (RLCPSource)r.ReadByte();
			State = (RLCPState)r.ReadByte();
			Mode = (RLCPMode)r.ReadByte();
			Power = r.ReadUInt32();
			Duration = r.ReadUInt32();
			Group = r.ReadString();
		}
	}

	internal class RLCPGetStatusReply : RLCPMessage
	{
		public uint Power { get; private set; }
		public bool VoltageStatus { get; private set; }
		public bool LEDStatus { get; private set; }

		internal RLCPGetStatusReply() : base(RLCPCmd.GetStatus, RLCPCmdType.Reply) { }

		public RLCPGetStatusReply(ushort id, IPAddress addr, int port, uint power, bool voltageStatus, bool ledStatus) : base(RLCPCmd.GetStatus, RLCPCmdType.Reply, id, addr, port) {
			Power = power;
			VoltageStatus = voltageStatus;
			LEDStatus = ledStatus;
		}

		/// <summary>
		/// The body is always six bytes: four for Power, then one for each status flag.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write(Power);
			w.Write(VoltageStatus);
			w.Write(LEDStatus);
		}

		protected override void ReadBody(Reader r) {
			Power = r.ReadUInt32();
			VoltageStatus = r.ReadBool();
			LEDStatus = r.ReadBool();
		}
	}

	/// <summary>
	/// One parameter's value; null for a name the unit does not know.
	/// </summary>
	internal class RLCPGetParamReply : RLCPParamValue
	{
		/// <summary>
		/// Used by RLCPMessage.Create; the name and value are then read by RLCPParamValue.ReadBody.
		/// </summary>
		internal RLCPGetParamReply() : base(RLCPCmd.GetParam, RLCPCmdType.Reply) { }

		public RLCPGetParamReply(ushort id, IPAddress addr, int port, string name, object value) : base(RLCPCmd.GetParam, RLCPCmdType.Reply, id, addr, port, name, value) { }
	}

	internal class RLCPSetParamReply : RLCPResultReply
	{
		internal RLCPSetParamReply() : base(RLCPCmd.SetParam) { }

		public RLCPSetParamReply(ushort id, IPAddress addr, int port, RLCPResult result) : base(RLCPCmd.SetParam, id, addr, port, result) { }
	}

	/// <summary>
	/// The answer to any of the control requests; its command is the request's.
	/// </summary>
	internal class RLCPControlReply : RLCPResultReply
	{
		/// <summary>
		/// Takes the command because RLCPMessage.Create maps the replies to all five control
		/// commands onto this one class. The command written in the header is the one passed here.
		/// </summary>
		internal RLCPControlReply(RLCPCmd cmd) : base(cmd) { }

		public RLCPControlReply(RLCPCmd cmd, ushort id, IPAddress addr, int port, RLCPResult result) : base(cmd, id, addr, port, result) { }
	}

	/// <summary>
	/// A reply that only says whether the request was carried out.
	/// </summary>
	internal abstract class RLCPResultReply : RLCPMessage
	{
		public RLCPResult Result { get; private set; }

		protected RLCPResultReply(RLCPCmd cmd) : base(cmd, RLCPCmdType.Reply) { }

		protected RLCPResultReply(RLCPCmd cmd, ushort id, IPAddress addr, int port, RLCPResult result) : base(cmd, RLCPCmdType.Reply, id, addr, port) {
			Result = result;
		}

		/// <summary>
		/// The whole body is this single byte.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write((byte)Result);
		}

		/// <summary>
		/// Only 0 and 1 have names; any other byte is kept as an unnamed value without error.
		/// </summary>
		protected override void ReadBody(Reader r) {
			Result = (RLCPResult)r.ReadByte();
		}
	}
}
