// Calls the CyneTro library as its users do: finds the units, then queries and drives the first
// one it found.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using CyneTro.Messaging;
using Api = CyneTro.CyneTro;

namespace Example
{
	internal static class Program
	{
		private static void Main() {
			// Must come before the handlers and calls below; every path out of Main ends with
			// Shutdown.
			Api.Initialise();
			List<DiscoveredEventArgs> units = new List<DiscoveredEventArgs>();
			Api.Discovered += (s, e) => {
				lock(units) {
					// Replies arrive on the library's thread, hence the lock.
					units.Add(e);
				}
				Console.WriteLine("Discovered {0} ({1}) at {2}, MAC {3}, model {4}, firmware {5}, up {6}",
					e.Name, e.Group, e.DeviceAddress, BitConverter.ToString(e.MACAddress), e.ModelName, e.Firmware, e.UpTime);
			};
			Api.AliveNotify += (s, e) => Console.WriteLine("Alive: {0} ({1}) photocell {2}, external {3}",
				e.Name, e.Group, e.PhotocellState, e.ExternalState);
			Api.EventNotify += (s, e) => Console.WriteLine("Event from {0}: {1} {2} {3}, power {4}, duration {5}, group {6}",
				e.Key, e.Source, e.Mode, e.State, e.Power, e.Duration, e.Group);

			Api.Discover();
			// Replies that arrive after these two seconds are still added to the list but are not
			// used below.
			Thread.Sleep(2000);
			if(units.Count == 0) {
				Console.WriteLine("No unit answered");
				Api.Shutdown();
				return;
			}

			// The first unit to reply is the one queried and driven.
			DiscoveredEventArgs unit = units[0];
			string addr = unit.DeviceAddress.ToString();
			CyneTro.RTStatus status = Api.GetStatus(addr);
			Console.WriteLine("GetStatus: power {0}, voltage {1}, LED {2}", status.Power, status.VoltageStatus, status.LEDStatus);
			foreach(CyneTro.RTParam prm in Api.GetParams(addr)) {
				Console.WriteLine("  {0} = {1}", prm.Display, prm);
			}
			Console.WriteLine("SetParam DEV_GROUPNAME: {0}", Api.SetParam(addr, new CyneTro.RTParam(typeof(string), CyneTro.RTConst.PARAMS.DEV_GROUPNAME, null, "Example")));
			Console.WriteLine("ControlLight: {0}", Api.ControlLight(addr, RLCPState.On, 80, 30, true));
			Console.WriteLine("ControlRelay: {0}", Api.ControlRelay(addr, RLCPState.On, 10));
			Console.WriteLine("ControlDeterrent: {0}", Api.ControlDeterrent(addr, RLCPState.On, 5, false, DeterMode.Pulsed, DeterSpeed.Fast));
			Console.WriteLine("ControlBoost: {0}", Api.ControlBoost(addr));
			Console.WriteLine("Control: {0}", Api.Control(addr, RLCPFunction.Light, RLCPState.Off, 0, 0, null));
			Api.Alive();
			Api.Alive(addr);
			Thread.Sleep(1000);

			// moves the unit to the address after the highest one found
			byte[] next = units.Select(u => u.DeviceAddress.GetAddressBytes()).OrderBy(a => a[3]).Last();
			next[3]++;
			// The unit is addressed by its MAC, because its IP address is what this call changes.
			Api.NetConfig(unit.MACAddress, new IPAddress(next), IPAddress.Parse("255.0.0.0"), IPAddress.Any, false);
			Console.WriteLine("NetConfig sent: {0} to {1}", unit.Name, new IPAddress(next));
			// The pause and the second discovery give the unit time to answer from its new address
			// before Shutdown.
			Thread.Sleep(500);
			Api.Discover();
			Thread.Sleep(1000);
			Api.Shutdown();
		}
	}
}
