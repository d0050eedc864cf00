// Stand-in for the Windows Firewall COM interop assembly (NetFwTypeLib), which no package
// registry serves and which exists only on Windows. It holds just the interfaces, members and
// enum value that MessageManager.OpenPorts touches, as plain interfaces. Off Windows the ProgID
// lookup in OpenPorts fails, so nothing here is ever created and OpenPorts' own catch goes on.
namespace NetFwTypeLib
{
	public enum NET_FW_IP_PROTOCOL_
	{
		NET_FW_IP_PROTOCOL_UDP = 17
	}

	public interface INetFwOpenPort
	{
		string Name { get; set; }

		NET_FW_IP_PROTOCOL_ Protocol { get; set; }

		int Port { get; set; }
	}

	public interface INetFwOpenPorts
	{
		void Add(INetFwOpenPort port);
	}

	public interface INetFwProfile
	{
		INetFwOpenPorts GloballyOpenPorts { get; }
	}

	public interface INetFwPolicy
	{
		INetFwProfile CurrentProfile { get; }
	}

	public interface INetFwMgr
	{
		INetFwPolicy LocalPolicy { get; }
	}
}
