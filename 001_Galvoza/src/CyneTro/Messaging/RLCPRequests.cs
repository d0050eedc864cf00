/*
 * Request messages sent to units, each a subclass of RLCPMessage whose internal parameterless
 * constructor RLCPMessage.Create uses before ReadBody fills the properties. Alive, Discover,
 * GetStatus and BoostControl add no fields and keep the base empty WriteBody, so their body length
 * is zero and the whole message is HEADER_SIZE, 49 bytes. Every other request writes its fields in
 * a fixed order that its ReadBody must mirror, since nothing on the wire names a field. SetParam
 * shares RLCPParamValue with the GetParam reply, so the two bodies have the same layout.
 */
using System.Net;

namespace CyneTro.Messaging
{
	/// <summary>
	/// Asks every unit of the group to send an alive notification.
	/// </summary>
	internal class RLCPAlive : RLCPMessage
	{
		/// <summary>
		/// Only RLCPMessage.Create calls this, for a received request; the id, sender address and
		/// port are then set from the header.
		/// </summary>
		internal RLCPAlive() : base(RLCPCmd.Alive, RLCPCmdType.Request) { }

		public RLCPAlive(ushort id, IPAddress addr, int port) : base(RLCPCmd.Alive, RLCPCmdType.Request, id, addr, port) { }
	}

	/// <summary>
	/// Asks every unit of the group to describe itself.
	/// </summary>
	internal class RLCPDiscover : RLCPMessage
	{
		internal RLCPDiscover() : base(RLCPCmd.Discover, RLCPCmdType.Request) { }

		public RLCPDiscover(ushort id, IPAddress addr, int port) : base(RLCPCmd.Discover, RLCPCmdType.Request, id, addr, port) { }
	}

	internal class RLCPGetStatus : RLCPMessage
	{
		internal RLCPGetStatus() : base(RLCPCmd.GetStatus, RLCPCmdType.Request) { }

		public RLCPGetStatus(ushort id, IPAddress addr, int port) : base(RLCPCmd.GetStatus, RLCPCmdType.Request, id, addr, port) { }
	}

	internal class RLCPGetParam : RLCPMessage
	{
		public string Name { get; private set; }

		internal RLCPGetParam() : base(RLCPCmd.GetParam, RLCPCmdType.Request) { }

		public RLCPGetParam(ushort id, IPAddress addr, int port, string name) : base(RLCPCmd.GetParam, RLCPCmdType.Request, id, addr, port) {
			Name = name;
		}

		/// <summary>
		/// Written as a two-byte length and UTF-8 bytes, so a null name goes out as empty and reads
		/// back as an empty string.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write(Name);
		}

		protected override void ReadBody(Reader r) {
			Name = r.ReadString();
		}
	}

	/// <summary>
	/// Name and value travel exactly as in RLCPGetParamReply, through RLCPParamValue's body.
	/// </summary>
	internal class RLCPSetParam : RLCPParamValue
	{
		internal RLCPSetParam() : base(RLCPCmd.SetParam, RLCPCmdType.Request) { }

		public RLCPSetParam(ushort id, IPAddress addr, int port, string name, object value) : base(RLCPCmd.SetParam, RLCPCmdType.Request, id, addr, port, name, value) { }
	}

	/// <summary>
	/// A parameter's name and its value, of the type the unit holds it as.
	/// </summary>
	internal abstract class RLCPParamValue : RLCPMessage
	{
		public string Name { get; private set; }
		public object Value { get; private set; }

		protected RLCPParamValue(RLCPCmd cmd, RLCPCmdType type) : base(cmd, type) { }

		protected RLCPParamValue(RLCPCmd cmd, RLCPCmdType type, ushort id, IPAddress addr, int port, string name, object value) : base(cmd, type, id, addr, port) {
			Name = name;
			Value = value;
		}

		/// <summary>
		/// WriteValue prefixes a TypeCode byte and accepts only null, bool, byte, int, uint and
		/// string. Any other value, such as a long, is accepted by the constructor but throws
		/// ArgumentException here when the message is serialised. An int of -1 goes out as four FF
		/// bytes, and ReadValue casts it back to -1.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write(Name);
			w.WriteValue(Value);
		}

		protected override void ReadBody(Reader r) {
			Name = r.ReadString();
			Value = r.ReadValue();
		}
	}

	/// <summary>
	/// Generic control: func picks the output, x, y and data are the function's own settings.
	/// </summary>
	internal class RLCPControl : RLCPMessage
	{
		public RLCPFunction Function { get; private set; }
		public RLCPState State { get; private set; }
		public uint X { get; private set; }
		public uint Y { get; private set; }
		public byte[] Data { get; private set; }

		internal RLCPControl() : base(RLCPCmd.Control, RLCPCmdType.Request) { }

		public RLCPControl(ushort id, IPAddress addr, int port, RLCPFunction func, RLCPState state, uint x, uint y, byte[] data) : base(RLCPCmd.Control, RLCPCmdType.Request, id, addr, port) {
			Function = func;
			State = state;
			X = x;
			Y = y;
			// Data is never null after this constructor, so a sender's null reads back as an empty
			// array.
			Data = data ?? new byte[0];
		}

		/// <summary>
		/// The body is 1 + 1 + 4 + 4 bytes, then a two-byte length and the data, so three data
		/// bytes give a 15-byte body.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write((byte)Function);
			w.Write((byte)State);
			w.Write(X);
			w.Write(Y);
			w.WriteBlock(Data);
		}

		protected override void ReadBody(Reader r) {
			Function = (RLCPFunction)r.ReadByte();
			State = (RLCPState)r.ReadByte();
			X = r.ReadUInt32();
			Y = r.ReadUInt32();
			// A block length that runs past the body's end makes the Reader throw
			// InvalidDataException.
			Data = r.ReadBlock();
		}
	}

	internal class RLCPLightControl : RLCPMessage
	{
		public RLCPState State { get; private set; }
		/// <summary>
		/// Power is a single byte here, while the event and status messages carry power as four
		/// bytes.
		/// </summary>
		public byte Power { get; private set; }
		public uint Time { get; private set; }
		public bool Revert { get; private set; }

		internal RLCPLightControl() : base(RLCPCmd.LightControl, RLCPCmdType.Request) { }

		public RLCPLightControl(ushort id, IPAddress addr, int port, RLCPState state, byte power, uint time, bool revert) : base(RLCPCmd.LightControl, RLCPCmdType.Request, id, addr, port) {
			State = state;
			Power = power;
			Time = time;
			Revert = revert;
		}

		/// <summary>
		/// The body is always seven bytes: state, power, four for Time, then Revert.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write((byte)State);
			w.Write(Power);
			w.Write(Time);
			w.Write(Revert);
		}

		protected override void ReadBody(Reader r) {
			State = (RLCPState)r.ReadByte();
			Power = r.ReadByte();
			Time = r.ReadUInt32();
			Revert = r.ReadBool();
		}
	}

	internal class RLCPRelayControl : RLCPMessage
	{
		public RLCPState State { get; private set; }
		public uint Time { get; private set; }

		internal RLCPRelayControl() : base(RLCPCmd.RelayControl, RLCPCmdType.Request) { }

		public RLCPRelayControl(ushort id, IPAddress addr, int port, RLCPState state, uint time) : base(RLCPCmd.RelayControl, RLCPCmdType.Request, id, addr, port) {
			State = state;
			Time = time;
		}

		/// <summary>
		/// Five bytes: the state, then Time as four big-endian bytes.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write((byte)State);
			w.Write(Time);
		}

		protected override void ReadBody(Reader r) {
			State = (RLCPState)r.ReadByte();
			Time = r.ReadUInt32();
		}
	}

	internal class RLCPDeterControl : RLCPMessage
	{
		public RLCPState State { get; private set; }
		public uint Time { get; private set; }
		public bool Revert { get; private set; }
		public DeterMode Mode { get; private set; }
		public DeterSpeed Speed { get; private set; }

		internal RLCPDeterControl() : base(RLCPCmd.DeterControl, RLCPCmdType.Request) { }

		public RLCPDeterControl(ushort id, IPAddress addr, int port, RLCPState state, uint time, bool revert, DeterMode mode, DeterSpeed speed) : base(RLCPCmd.DeterControl, RLCPCmdType.Request, id, addr, port) {
			State = state;
			Time = time;
			Revert = revert;
			Mode = mode;
			Speed = speed;
		}

		/// <summary>
		/// Eight bytes in this order: state, four for Time, Revert, mode, speed; ReadBody must read
		/// them in the same order.
		/// </summary>
		protected override void WriteBody(Writer w) {
			w.Write((byte)State);
			w.Write(Time);
			w.Write(Revert);
			w.Write((byte)Mode);
			w.Write((byte)Speed);
		}

		/// <summary>
		/// The casts are unchecked, so an unknown mode or speed byte gives an unnamed value without
		/// error.
		/// </summary>
		protected override void ReadBody(Reader r) {
			State = (RLCPState)r.ReadByte();
			Time = r.ReadUInt32();
			Revert = r.ReadBool();
			Mode = (DeterMode)r.ReadByte();
			Speed = (DeterSpeed)r.ReadByte();
		}
	}

	/// <summary>
	/// Boosts the light with the unit's own settings.
	/// </summary>
	internal class RLCPBoostControl : RLCPMessage
	{
		/// <summary>
		/// Has no body; the command alone is the request.
		/// </summary>
		internal RLCPBoostControl() : base(RLCPCmd.BoostControl, RLCPCmdType.Request) { }

		public RLCPBoostControl(ushort id, IPAddress addr, int port) : base(RLCPCmd.BoostControl, RLCPCmdType.Request, id, addr, port) { }
	}

	/// <summary>
	/// New network settings for the unit whose MAC it names; sent to the whole group.
	/// </summary>
	internal class RLCPNetConfig : RLCPMessage
	{
		/// <summary>
		/// Held as a length-prefixed block, so a MAC of any length is carried unchanged.
		/// </summary>
		public byte[] MACAddress { get; private set; }
		public IPAddress Address { get; private set; }
		public IPAddress Mask { get; private set; }
		public IPAddress Gateway { get; private set; }
		public bool DHCP { get; private set; }

		internal RLCPNetConfig() : base(RLCPCmd.NetConfig, RLCPCmdType.Request) { }

		public RLCPNetConfig(ushort id, IPAddress addr, int port, byte[] mac, IPAddress newAddr, IPAddress newMask, IPAddress newGateway, bool dhcp) : base(RLCPCmd.NetConfig, RLCPCmdType.Request, id, addr, port) {
			MACAddress = mac;
			Address = newAddr;
			Mask = newMask;
			Gateway = newGateway;
			DHCP = dhcp;
		}

		protected override void WriteBody(Writer w) {
			w.WriteBlock(MACAddress);
			w.Write(Address);
			w.Write(Mask);
			w.Write(Gateway);
			w.Write(DHCP);
		}

		/// <summary>
		/// Reads in the same order WriteBody wrote, each address as exactly four bytes.
		/// </summary>
		protected override void ReadBody(Reader r) {
			MACAddress = r.ReadBlock();
			Address = r.ReadAddress();
			Mask = r.ReadAddress();
			Gateway = r.ReadAddress();
			DHCP = r.ReadBool();
		}
	}
}
