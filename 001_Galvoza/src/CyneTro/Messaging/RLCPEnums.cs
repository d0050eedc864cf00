namespace CyneTro.Messaging
{
	/// <summary>
	/// The command a message carries; the same command is used by a request and its reply.
	/// </summary>
	public enum RLCPCmd : byte
	{
		Discover = 1,
		Alive = 2,
		Event = 3,
		GetStatus = 4,
		GetParam = 5,
		SetParam = 6,
		Control = 7,
		LightControl = 8,
		RelayControl = 9,
		DeterControl = 10,
		BoostControl = 11,
		NetConfig = 12
	}

	/// <summary>
	/// Whether a message asks, answers or tells unasked.
	/// </summary>
	public enum RLCPCmdType : byte
	{
		Request = 1,
		Reply = 2,
		Notifiction = 3
	}

	public enum RLCPResult : byte
	{
		Success = 0,
		Failure = 1
	}

	public enum RLCPState : byte
	{
		Off = 0,
		On = 1
	}

	/// <summary>
	/// The output a generic control request drives.
	/// </summary>
	public enum RLCPFunction : byte
	{
		Light = 1,
		Relay = 2,
		Deterrent = 3,
		Boost = 4
	}

	/// <summary>
	/// The output an event reports on.
	/// </summary>
	public enum RLCPMode : byte
	{
		Light = 1,
		Relay = 2,
		Deterrent = 3,
		Boost = 4
	}

	/// <summary>
	/// What triggered an event: the manual switch, the photocell, a request over the network
	/// (telemetry) or another unit of the group.
	/// </summary>
	public enum RLCPSource : byte
	{
		Manual = 1,
		Photocell = 2,
		Telemetry = 3,
		Group = 4
	}

	public enum DeterMode : byte
	{
		Continuous = 1,
		Pulsed = 2
	}

	public enum DeterSpeed : byte
	{
		Slow = 1,
		Medium = 2,
		Fast = 3
	}
}
