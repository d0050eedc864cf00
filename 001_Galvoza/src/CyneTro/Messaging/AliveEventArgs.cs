/*
 * Read-only data of a device's alive notification: key, name, group and the photocell and external
 * states, set once by the internal constructor, with ToString giving the name.
 */
using System;

namespace CyneTro.Messaging {
	public class AliveEventArgs : EventArgs {
		private string m_key;
		private string m_name;
		private string m_group;
		private bool m_photocell;
		private bool m_external;


		public string Key { get { return m_key; } }
		public string Name { get { return m_name; } }
		public string Group { get { return m_group; } }
		public bool PhotocellState { get { return m_photocell; } }
		public bool ExternalState { get { return m_external; } }


		internal AliveEventArgs(string key, string name, string group, bool photocell, bool external) {
			m_key = key;
			m_name = name;
			m_group = group;
			m_photocell = photocell;
			m_external = external;
		}

		public override string ToString() {
			return m_name;
		}
	}
}
