/*
 * Read-only data of a device's event notification, set once by the internal constructor; ToString
 * gives the key, since no name is carried.
 */
using System;
using Galvoza.Core.Utilities;

namespace CyneTro.Messaging {
	public class EventEventArgs : EventArgs {
		private string m_key;
		private RLCPSource m_source;
		private RLCPState m_state;
		private RLCPMode m_mode;
		private uint m_power;
		private uint m_duration;
		private string m_group;


		public RLCPSource Source { get { return m_source; } }
		public RLCPState State { get { return m_state; } }
		public RLCPMode Mode { get { return m_mode; } }
		/// <summary>
		/// Power and Duration are kept as the raw unsigned values given, with no unit conversion.
		/// </summary>
		public uint Power { get { return m_power; } }
		public uint Duration { get { return m_duration; } }
		public string Key { get { return m_key; } }
		public string Group { get { return m_group; } }


		internal EventEventArgs(string key, RLCPSource source, RLCPState state, RLCPMode mode, uint power, uint duration, string group) {
			m_key = key;
			m_source = source;
			m_state = state;
			m_mode = mode;
			m_power = power;
			m_duration = duration;
			m_group = group;
		}


		public override string ToString() {
			return m_key;
		}
	}
}
