/*
 * Read-only details of a device that answered a discovery request, set once by the internal
 * constructor; ToString gives the name.
 */
using System;
using System.Net;

namespace CyneTro.Messaging {
	public class DiscoveredEventArgs : EventArgs {
		private string m_key;
		private byte[] m_mac;
		private IPAddress m_devAddr;
		private string m_name;
		private string m_group;
		private string m_firmware;
		private TimeSpan m_uptime;


		/// <summary>
		/// Private, so code outside this class cannot read the key.
		/// </summary>
		private string Key { get { return m_key; } }
		/// <summary>
		/// Returns the array passed to the constructor, not a copy.
		/// </summary>
		public byte[] MACAddress { get { return m_mac; } }
		public IPAddress DeviceAddress { get { return m_devAddr; } }
		public string Name { get { return m_name; } }
		public string Group { get { return m_group; } }
		public string Firmware { get { return m_firmware; } }
		public TimeSpan UpTime { get { return m_uptime; } }
		public string ModelName { get; private set; }


		internal DiscoveredEventArgs(string key, byte[] mac, IPAddress addr, string name, string group, string firmware, uint uptime, string modelName) {
			m_key = key;
			m_mac = mac;
			m_devAddr = addr;
			m_name = name;
			m_group = group;
			m_firmware = firmware;
			// Uptime arrives as whole seconds; 3600 becomes one hour.
			m_uptime = TimeSpan.FromSeconds(uptime);
			ModelName = modelName;
		}


		public override string ToString() {
			return m_name;
		}

	}
}
