using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CyneTro;
using CyneTro.Messaging;
using Xunit;
using Api = CyneTro.CyneTro;

namespace Tests
{
	/// <summary>
	/// The library's jobs, through its public calls, against stand-in units.
	/// </summary>
	public class LibraryTests
	{
		/// <summary>
		/// Adds a collecting handler, runs the given call, and returns whatever arrived within a
		/// fixed 1000 ms. The events are copied under the lock, so later arrivals cannot change the
		/// list returned. The handler comes off in finally even if the call throws.
		/// </summary>
		private static List<DiscoveredEventArgs> Discover(Action discover) {
			var found = new List<DiscoveredEventArgs>();
			EventHandler<DiscoveredEventArgs> handler = (s, e) => { lock(found) found.Add(e); };
			Api.Discovered += handler;
			try {
				discover();
				System.Threading.Thread.Sleep(1000);
				lock(found) {
					return found.ToList();
				}
			} finally {
				Api.Discovered -= handler;
			}
		}

		/// <summary>
		/// After Shutdown, both Discover and GetStatus must throw with the not-initialised message.
		/// The logger is restored before InitailiseLogging and Initialise start the library again,
		/// and discovery must then find the unit.
		/// </summary>
		[Fact]
		public void L1_Shutdown_stops_every_call_until_Initialise_starts_the_library_again() {
			using(var units = new StandIns("Porch")) {
				Api.Shutdown();
				Assert.False(Api.IsInitialised);
				// as in a program that has not set up logging either
				CyneTro.Logging.LOG.SetLogger(null);
				Assert.Equal("Library needs initialized before use!", Assert.Throws<Exception>(() => Api.Discover()).Message);
				Assert.Equal("Library needs initialized before use!", Assert.Throws<Exception>(() => Api.GetStatus(units.Address(0))).Message);
				CyneTro.Logging.LOG.SetLogger(CyneTro.Logging.LogController.GetLogger("CyneTro"));

				Api.InitailiseLogging();
				Api.Initialise();

				Assert.True(log4net.LogManager.GetRepository().Configured);
				Assert.Contains(Discover(Api.Discover), d => d.Name == "Porch");
			}
		}

		/// <summary>
		/// Each of two discovery rounds must report exactly two units. Each unit is matched by MAC
		/// and must carry the address, name, group, firmware, model and a short uptime it was
		/// started with.
		/// </summary>
		[Fact]
		public void L2_Discover_reports_each_unit_once_with_its_details() {
			using(var units = new StandIns("Porch", "Gate")) {
				for(int round = 0; round < 2; round++) {
					List<DiscoveredEventArgs> found = Discover(Api.Discover);

					Assert.Equal(2, found.Count);
					for(int i = 0; i < 2; i++) {
						// Single throws on zero matches and on more than one, so a unit reported
						// twice fails here.
						DiscoveredEventArgs unit = found.Single(d => d.MACAddress.SequenceEqual(units.Macs[i]));
						Assert.Equal(units.Address(i), unit.DeviceAddress.ToString());
						Assert.Equal(units.Names[i], unit.Name);
						Assert.Equal("Yard", unit.Group);
						Assert.Equal("1.0 (stand-in)", unit.Firmware);
						Assert.Equal("Stand-in unit", unit.ModelName);
						Assert.True(unit.UpTime < TimeSpan.FromMinutes(5));
					}
				}

				// a client handler that throws stops neither this discovery nor the next
				EventHandler<DiscoveredEventArgs> fails = (s, e) => { throw new InvalidOperationException(); };
				Api.Discovered += fails;
				Api.Discover();
				// The 500 ms pause gives the throwing handler time to be called before it is
				// removed.
				System.Threading.Thread.Sleep(500);
				Api.Discovered -= fails;
				Assert.Equal(2, Discover(Api.Discover).Count);

				// a handler leaves the manager when an equal delegate is removed
				MessageManager man = MessageManager.GetInstance();
				man.Discovered += new EventHandler<DiscoveredEventArgs>(CountManagerDiscovery);
				man.Discovered -= new EventHandler<DiscoveredEventArgs>(CountManagerDiscovery);
				Discover(Api.Discover);
				// Two delegates made from the same static method compare equal, so the removal
				// takes out the one added, and the counter stays 0.
				Assert.Equal(0, sm_managerDiscoveries);
			}
		}

		/// <summary>
		/// Counts discoveries seen through the manager's own event; only this test adds the
		/// handler.
		/// </summary>
		private static int sm_managerDiscoveries;

		private static void CountManagerDiscovery(object sender, DiscoveredEventArgs e) {
			sm_managerDiscoveries++;
		}

		/// <summary>
		/// Alive with no address must bring notifies from both units, and Alive for one address
		/// must bring exactly one, from that unit. The Gate's relay is switched on first, so its
		/// notify is expected to show ExternalState true.
		/// </summary>
		[Fact]
		public void L3_Alive_raises_AliveNotify_for_every_unit_and_Alive_dest_for_that_unit() {
			using(var units = new StandIns("Porch", "Gate")) {
				var alive = new List<AliveEventArgs>();
				EventHandler<AliveEventArgs> handler = (s, e) => { lock(alive) alive.Add(e); };
				Api.AliveNotify += handler;
				try {
					Api.Alive();
					Assert.True(StandIns.WaitFor(() => alive.Count >= 2));
					// Names are sorted before comparing because the two units may answer in either
					// order.
					Assert.Equal(new[] { "Gate", "Porch" }, alive.Select(a => a.Name).OrderBy(n => n));

					Assert.True(Api.ControlRelay(units.Address(1), RLCPState.On, 10));
					lock(alive) alive.Clear();
					Api.Alive(units.Address(1));
					Assert.True(StandIns.WaitFor(() => alive.Count >= 1));
					// The extra 300 ms after the first arrival gives any notify from the other
					// unit time to show, before Assert.Single requires exactly one.
					System.Threading.Thread.Sleep(300);

					AliveEventArgs gate = Assert.Single(alive);
					Assert.Equal("Gate", gate.Name);
					Assert.Equal("Yard", gate.Group);
					Assert.False(gate.PhotocellState);
					Assert.True(gate.ExternalState);
				} finally {
					Api.AliveNotify -= handler;
				}
			}
		}

		/// <summary>
		/// A fresh unit has its light off, so Power reads 0 and LEDStatus is false, while
		/// VoltageStatus is true.
		/// </summary>
		[Fact]
		public void L4_GetStatus_gives_the_units_power_voltage_and_LED() {
			using(var units = new StandIns("Porch")) {
				RTStatus status = Api.GetStatus(units.Address(0));

				Assert.Equal(0u, status.Power);
				Assert.True(status.VoltageStatus);
				Assert.False(status.LEDStatus);
			}
		}

		/// <summary>
		/// GetParams must return every name in RTConst.PARAMS, in that order, each with the display
		/// name ToDisply gives. The text checks expect addresses stored as ints to print dotted, an
		/// uptime under a minute as 0d, 0h, 0m, and a boolean as False.
		/// </summary>
		[Fact]
		public void L5_GetParams_gives_every_parameter_with_its_display_name_and_text() {
			using(var units = new StandIns("Porch")) {
				List<RTParam> prms = Api.GetParams(units.Address(0));

				Assert.Equal(RTConst.PARAMS.ToList(), prms.Select(p => p.Name));
				Assert.All(prms, p => Assert.Equal(RTConst.PARAMS.ToDisply(p.Name), p.Display));
				Dictionary<string, string> text = prms.ToDictionary(p => p.Name, p => p.ToString());
				Assert.Equal(units.Address(0), text[RTConst.PARAMS.NET_ADDR]);
				Assert.Equal("255.0.0.0", text[RTConst.PARAMS.NET_SUBNET]);
				Assert.Equal("239.255.0.55", text[RTConst.PARAMS.NET_MCAST]);
				Assert.Equal("0d, 0h, 0m", text[RTConst.PARAMS.DEV_UPTIME]);
				Assert.Equal("Porch", text[RTConst.PARAMS.DEV_NODENAME]);
				Assert.Equal("False", text[RTConst.PARAMS.NET_DHCP]);

				RTParam group = Api.GetParam(RTConst.PARAMS.DEV_GROUPNAME, units.Address(0));
				Assert.Equal("Unit Group", group.Display);
				Assert.Equal("Yard", group.ToString());
			}
		}

		[Fact]
		public void RTParam_shows_addresses_dotted_and_uptime_in_days_hours_and_minutes() {
			int addr = BitConverter.ToInt32(IPAddress.Parse("192.168.1.50").GetAddressBytes(), 0);

			Assert.Equal("192.168.1.50", new RTParam(typeof(int), RTConst.PARAMS.NET_GATEWAY, null, addr).ToString());
			Assert.Equal("1d, 2h, 3m", new RTParam(typeof(int), RTConst.PARAMS.DEV_UPTIME, null, 93784).ToString());
			Assert.Equal("NOT_A_PARAM", RTConst.PARAMS.ToDisply("NOT_A_PARAM"));
		}

		/// <summary>
		/// A known name is stored and read back with its type kept, so 40u comes back as a uint. An
		/// unknown name is refused by SetParam, and GetParam gives null for it.
		/// </summary>
		[Fact]
		public void L6_SetParam_stores_a_known_name_and_is_refused_for_an_unknown_one() {
			using(var units = new StandIns("Porch")) {
				string addr = units.Address(0);

				Assert.True(Api.SetParam(addr, new RTParam(typeof(string), RTConst.PARAMS.DEV_NODENAME, null, "Back door")));
				Assert.True(Api.SetParam(addr, new RTParam(typeof(uint), RTConst.PARAMS.MAN_POWER, null, 40u)));
				Assert.False(Api.SetParam(addr, new RTParam(typeof(string), "NOT_A_PARAM", null, "x")));

				Assert.Equal("Back door", Api.GetParam(RTConst.PARAMS.DEV_NODENAME, addr).Value);
				Assert.Equal(40u, Api.GetParam(RTConst.PARAMS.MAN_POWER, addr).Value);
				Assert.Null(Api.GetParam("NOT_A_PARAM", addr));
			}
		}

		/// <summary>
		/// Five controls run in order, with status checks between some of them. Power stays 80
		/// through relay and deterrent, which do not set it. Boost takes the unit's manual
		/// settings, power 100 and duration 60. The final light off reports power 0, since power is
		/// reported only while the light is on.
		/// </summary>
		[Fact]
		public void L7_Controls_change_the_unit_and_raise_EventNotify() {
			using(var units = new StandIns("Porch")) {
				string addr = units.Address(0);
				var events = new List<EventEventArgs>();
				EventHandler<EventEventArgs> handler = (s, e) => { lock(events) events.Add(e); };
				Api.EventNotify += handler;
				try {
					Assert.True(Api.ControlLight(addr, RLCPState.On, 80, 30, true));
					RTStatus status = Api.GetStatus(addr);
					Assert.True(status.LEDStatus);
					Assert.Equal(80u, status.Power);

					Assert.True(Api.ControlRelay(addr, RLCPState.On, 10));
					Assert.True(Api.ControlDeterrent(addr, RLCPState.On, 5, false, DeterMode.Pulsed, DeterSpeed.Fast));
					Assert.True(Api.ControlBoost(addr));
					Assert.Equal(100u, Api.GetStatus(addr).Power);
					Assert.True(Api.Control(addr, RLCPFunction.Light, RLCPState.Off, 0, 0, null));
					Assert.False(Api.GetStatus(addr).LEDStatus);

					Assert.True(StandIns.WaitFor(() => events.Count >= 5));
					// The events must arrive in the same order as the controls that caused them.
					Assert.Equal(new[] { RLCPMode.Light, RLCPMode.Relay, RLCPMode.Deterrent, RLCPMode.Boost, RLCPMode.Light }, events.Select(e => e.Mode).ToArray());
					Assert.Equal(new[] { RLCPState.On, RLCPState.On, RLCPState.On, RLCPState.On, RLCPState.Off }, events.Select(e => e.State).ToArray());
					Assert.Equal(new[] { 30u, 10u, 5u, 60u, 0u }, events.Select(e => e.Duration));
					Assert.Equal(new[] { 80u, 80u, 80u, 100u, 0u }, events.Select(e => e.Power));
					Assert.All(events, e => Assert.Equal(RLCPSource.Telemetry, e.Source));
					Assert.All(events, e => Assert.Equal("Yard", e.Group));
				} finally {
					Api.EventNotify -= handler;
				}
			}
		}

		[Fact]
		public void L8_NetConfig_moves_only_the_unit_with_that_MAC() {
			using(var units = new StandIns("Porch", "Gate")) {
				IPAddress moved = StandIns.NextAddress();

				Api.NetConfig(units.Macs[0], moved, IPAddress.Parse("255.255.255.0"), IPAddress.Any, false);

				Assert.True(StandIns.WaitFor(() => units.Units[0].Address.Equals(moved)));
				List<DiscoveredEventArgs> found = Discover(Api.Discover);
				Assert.Equal(moved, found.Single(d => d.Name == "Porch").DeviceAddress);
				Assert.Equal(units.Address(1), found.Single(d => d.Name == "Gate").DeviceAddress.ToString());
				Assert.Equal("255.255.255.0", Api.GetParam(RTConst.PARAMS.NET_SUBNET, moved.ToString()).ToString());
				Assert.Equal("255.0.0.0", Api.GetParam(RTConst.PARAMS.NET_SUBNET, units.Address(1)).ToString());

				Api.NetConfig(units.Macs[0], IPAddress.Any, IPAddress.Any, IPAddress.Any, true);
				Assert.True(StandIns.WaitFor(() => (bool)Api.GetParam(RTConst.PARAMS.NET_DHCP, moved.ToString()).Value));
			}
		}

		/// <summary>
		/// The unit is started with the token secret. With no token or a wrong one, SetParam and
		/// ControlLight are refused; with the right token, both succeed and the new name is stored.
		/// The token is cleared in finally because it is set library-wide and would affect later
		/// tests.
		/// </summary>
		[Fact]
		public void L9_A_unit_with_a_token_takes_changes_only_from_a_caller_with_that_token() {
			using(var units = new StandIns()) {
				string addr = units.Add("Vault", "secret").Address.ToString();
				var name = new RTParam(typeof(string), RTConst.PARAMS.DEV_NODENAME, null, "Safe");
				try {
					Api.SetSecurityToken(null);
					Assert.False(Api.SetParam(addr, name));
					Assert.False(Api.ControlLight(addr, RLCPState.On, 80, 30, true));
					Api.SetSecurityToken("wrong");
					Assert.False(Api.SetParam(addr, name));

					Api.SetSecurityToken("secret");
					Assert.True(Api.SetParam(addr, name));
					Assert.True(Api.ControlLight(addr, RLCPState.On, 80, 30, true));
					Assert.Equal("Safe", Api.GetParam(RTConst.PARAMS.DEV_NODENAME, addr).Value);
				} finally {
					Api.SetSecurityToken(null);
				}
			}
		}
	}
}
