namespace CyneTro.Messaging
{
	/// <summary>
	/// Receives the reply to a request, or null when the wait was aborted or timed out.
	/// </summary>
	internal delegate void MessageCallback(RLCPMessage reply);
}
