using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Xunit;
using UnitStandIn;

// the stand-in units share the multicast group, and the library is one per process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Stand-in units at loopback addresses that no other test has used, so that no test meets
	/// another's units or the library's cached connections to them.
	/// </summary>
	internal sealed class StandIns : IDisposable
	{
		private static int sm_next = 10;

		public readonly List<Unit> Units = new List<Unit>();
		public readonly List<byte[]> Macs = new List<byte[]>();
		public readonly List<string> Names = new List<string>();

		public StandIns(params string[] names) {
			CyneTro.CyneTro.Initialise();
			foreach(string name in names) {
				Add(name, null);
			}
		}

		public static IPAddress NextAddress() {
			return IPAddress.Parse("127.0.0." + Interlocked.Increment(ref sm_next));
		}

		public string Address(int index) {
			return Units[index].Address.ToString();
		}

		public Unit Add(string name, string token) {
			IPAddress addr = NextAddress();
			byte[] mac = { 2, 0, 0, 0, 0, addr.GetAddressBytes()[3] };
			Unit unit = new Unit(addr, mac, name, "Yard", token);
			unit.Start();
			Units.Add(unit);
			Macs.Add(mac);
			Names.Add(name);
			return unit;
		}

		public void Dispose() {
			Units.ForEach(u => u.Dispose());
		}

		/// <summary>
		/// Waits up to five seconds for the condition; pump runs between tries (the window's
		/// messages, for tests that show one).
		/// </summary>
		public static bool WaitFor(Func<bool> condition, Action pump = null) {
			DateTime end = DateTime.UtcNow.AddSeconds(5);
			while(!condition()) {
				if(DateTime.UtcNow > end) {
					return false;
				}
				if(pump != null) {
					pump();
				}
				Thread.Sleep(20);
			}
			return true;
		}
	}
}
