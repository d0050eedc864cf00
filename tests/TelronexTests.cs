using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CyneTro;
using CyneTro.Messaging;
using Telronex;
using Xunit;
using Api = CyneTro.CyneTro;

namespace Tests
{
	/// <summary>
	/// The program's jobs, through its windows and coordinators as the program joins them, against
	/// stand-in units; the windows need a display (Xvfb).
	/// </summary>
	public class TelronexTests
	{
		/// <summary>
		/// Static, so the window thread starts when the class is first used and serves every test
		/// after that.
		/// </summary>
		private static readonly BlockingCollection<Action> sm_windowWork = StartWindowThread();

		/// <summary>
		/// One thread runs every window of the tests, as the program runs all its windows on one
		/// thread (Mono's windows do not take messages posted from a second one).
		/// </summary>
		private static BlockingCollection<Action> StartWindowThread() {
			var work = new BlockingCollection<Action>();
			var thread = new Thread(() => {
				// GetConsumingEnumerable blocks until an action is queued; nothing here calls
				// CompleteAdding, so the loop lasts for the whole process.
				foreach(Action action in work.GetConsumingEnumerable()) {
					action();
				}
			});
			// Background, so this never-ending thread does not keep the test process alive.
			thread.IsBackground = true;
			// Windows Forms expects a single-threaded apartment on the thread that owns its
			// windows.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			return work;
		}

		private static void OnWindowThread(Action test) {
			Exception failure = null;
			var done = new ManualResetEventSlim();
			sm_windowWork.Add(() => {
				try {
					test();
				} catch(Exception ex) {
					failure = ex;
				}
				// Set after the catch, so the waiting test thread is released even when the body
				// throws.
				done.Set();
			});
			done.Wait();
			if(failure != null) {
				// Rethrown on the test thread so xUnit sees the failure, with the original
				// exception kept as the inner one.
				throw new Exception(failure.Message, failure);
			}
		}

		private static ListView UnitList(MainForm form) {
			// Searches nested controls too; indexing the first match throws if the control is
			// missing.
			return (ListView)form.Controls.Find("unitListView", true)[0];
		}

		private static string[] Column(ListView list, int column) {
			// SubItems[0] holds the item's own text, so column 0 is the first column.
			return list.Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToArray();
		}

		private static T Coordinator<T>(Form form) {
			// The coordinator property is non-public, so it is reached through reflection on the
			// form's own type.
			return (T)form.GetType().GetProperty("Coordinator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		/// <summary>
		/// The unit's discovery information with its parameters, as the main window hands it to a
		/// dialog.
		/// </summary>
		private static DiscoveryInformation Discovered(StandIns units, int index) {
			DiscoveryInformation info = null;
			EventHandler<DiscoveredEventArgs> handler = (s, e) => {
				if(e.MACAddress.SequenceEqual(units.Macs[index])) info = new DiscoveryInformation(e);
			};
			Api.Discovered += handler;
			Api.Discover();
			Assert.True(StandIns.WaitFor(() => info != null));
			Api.Discovered -= handler;
			// Null parameters are dropped, and the rest are keyed by name, where a repeated name
			// would make ToDictionary throw.
			info.Parameters = Api.GetParams(units.Address(index)).Where(p => p != null).ToDictionary(p => p.Name);
			return info;
		}

		/// <summary>
		/// Answers the next confirmation when it opens.
		/// </summary>
		private static void Answer(DialogResult button, bool dontWarn) {
			// Declared first so the lambda can remove itself from Idle.
			EventHandler answer = null;
			answer = (s, e) => {
				MessageBoxForm box = Application.OpenForms.OfType<MessageBoxForm>().FirstOrDefault();
				// Idle fires many times, so the handler keeps waiting until a confirmation box is
				// shown.
				if(box == null || !box.Visible) return;
				Application.Idle -= answer;
				((CheckBox)box.Controls.Find("dontWarnCheckBox", true)[0]).Checked = dontWarn;
				// Setting DialogResult closes the modal box and gives its caller that result.
				box.DialogResult = button;
			};
			Application.Idle += answer;
		}

		[Fact]
		public void T1_the_main_window_lists_each_unit_and_a_second_header_click_reverses_the_order() {
			using(var units = new StandIns("Alpha", "Bravo")) {
				OnWindowThread(() => {
					using(var form = new MainForm()) {
						form.Show();
						ListView list = UnitList(form);
						// DoEvents pumps the window's messages between tries, so discovery results
						// can reach the list.
						Assert.True(StandIns.WaitFor(() => list.Items.Count == 2, Application.DoEvents));
						// Discovery order is not fixed, so both lists of addresses are sorted
						// before they are compared.
						Assert.Equal(new[] { units.Address(0), units.Address(1) }.OrderBy(a => a), Column(list, 2).OrderBy(a => a));
						Assert.Equal(new[] { "Yard", "Yard" }, Column(list, 1));
						Assert.Equal(new[] { "Stand-in unit", "Stand-in unit" }, Column(list, 3));

						// OnColumnClick is protected, so a header click is made by calling it
						// through reflection.
						MethodInfo click = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);
						click.Invoke(list, new object[] { new ColumnClickEventArgs(0) });
						string[] first = Column(list, 0);
						click.Invoke(list, new object[] { new ColumnClickEventArgs(0) });

						Assert.Equal(first.Reverse(), Column(list, 0));
						Assert.Equal(new[] { "Alpha", "Bravo" }, first.OrderBy(n => n));
						form.Close();
					}
				});
			}
		}

		[Fact]
		public void T2_each_listed_unit_is_polled_and_its_status_shown_in_its_row() {
			using(var units = new StandIns("Alpha", "Bravo")) {
				// Switches Bravo's light on before the window opens, so its polled status reads On
				// while Alpha stays Off.
				Assert.True(Api.ControlLight(units.Address(1), RLCPState.On, 80, 30, false));
				OnWindowThread(() => {
					using(var form = new MainForm()) {
						var polled = new List<UnitStatusEventArgs>();
						form.UnitStatusChanged += (s, e) => polled.Add(e);
						form.Show();
						ListView list = UnitList(form);

						Assert.True(StandIns.WaitFor(() => polled.Count == 2, Application.DoEvents));
						Assert.Equal("On", polled.Single(p => p.DiscoveryInformation.UnitName == "Bravo").DiscoveryInformation.OnOffState);
						Assert.Equal("OK", polled.Single(p => p.DiscoveryInformation.UnitName == "Bravo").DiscoveryInformation.ErrorState);
						ListViewItem alpha = list.Items.Cast<ListViewItem>().Single(i => i.Text == "Alpha");
						ListViewItem bravo = list.Items.Cast<ListViewItem>().Single(i => i.Text == "Bravo");
						Assert.Equal("Off, OK", alpha.SubItems[6].Text);
						Assert.Equal("On, OK", bravo.SubItems[6].Text);
						form.Close();
					}
				});
			}
		}

		[Fact]
		public void T3_the_network_dialog_moves_the_unit_once_confirmed_and_refuses_a_bad_address() {
			using(var units = new StandIns("Alpha", "Bravo")) {
				DiscoveryInformation info = Discovered(units, 0);
				string moved = StandIns.NextAddress().ToString();
				OnWindowThread(() => {
					// Cleared so that Save asks for confirmation.
					ShowSettings.DontWarnNetworkChanges = false;
					using(var form = new NetworkConfigurationForm(info)) {
						var coordinator = Coordinator<NetworkConfigurationFormCoordinator>(form);

						// 300 is above 255, so the address is invalid.
						coordinator.UnitIPAddress = "300.1.2.3";
						Assert.Equal(new InvalidIPAddressException().Message, Assert.Throws<InvalidIPAddressException>(() => coordinator.Save()).Message);

						coordinator.UnitIPAddress = moved;
						coordinator.SubnetMask = "255.255.255.0";
						// Cancelled with the box unchecked: Save returns false and the setting
						// stays false.
						Answer(DialogResult.Cancel, false);
						Assert.False(coordinator.Save());
						Assert.False(ShowSettings.DontWarnNetworkChanges);

						// Confirmed with the box checked: Save returns true and the setting turns
						// true.
						Answer(DialogResult.OK, true);
						Assert.True(coordinator.Save());
						Assert.True(ShowSettings.DontWarnNetworkChanges);
					}
				});

				Assert.True(StandIns.WaitFor(() => units.Units[0].Address.ToString() == moved));
				Assert.Equal("255.255.255.0", Api.GetParam(RTConst.PARAMS.NET_SUBNET, moved).ToString());
				// The second unit keeps its address, so only the edited unit moved.
				Assert.Equal(units.Address(1), Api.GetParam(RTConst.PARAMS.NET_ADDR, units.Address(1)).ToString());

				// Enter presses OK while the address box keeps the focus
				DiscoveryInformation bravo = Discovered(units, 1);
				string typed = StandIns.NextAddress().ToString();
				OnWindowThread(() => {
					using(var form = new NetworkConfigurationForm(bravo)) {
						form.Show();
						var box = (TextBox)form.Controls.Find("ipAddressTextBox", true)[0];
						// No Answer is hooked here, and the setting left true above means no
						// confirmation is expected.
						form.ActiveControl = box;
						box.Text = typed;
						((Button)form.Controls.Find("okButton", true)[0]).PerformClick();
					}
				});
				Assert.True(StandIns.WaitFor(() => units.Units[1].Address.ToString() == typed));
			}
		}

		[Fact]
		public void T4_the_unit_dialog_shows_the_parameters_renames_the_unit_and_group_and_refuses_an_empty_name() {
			using(var units = new StandIns("Alpha")) {
				DiscoveryInformation info = Discovered(units, 0);
				OnWindowThread(() => {
					// Set so that Save does not ask for confirmation.
					ShowSettings.DontWarnUnitChanges = true;
					using(var form = new UnitDetailForm(info)) {
						var coordinator = Coordinator<UnitDetailFormCoordinator>(form);
						var parameters = (ListView)form.Controls.Find("parameterListView", true)[0];
						// The dialog shows one row per known parameter.
						Assert.Equal(RTConst.PARAMS.ToList().Count, parameters.Items.Count);
						Assert.Equal("1.0 (stand-in)", form.Controls.Find("firmwareTextBox", true)[0].Text);

						form.Controls.Find("unitNameTextBox", true)[0].Text = "Porch";
						form.Controls.Find("groupNameTextBox", true)[0].Text = "Garden";
						Assert.True(coordinator.Save());

						// Whitespace only counts as an empty name.
						form.Controls.Find("unitNameTextBox", true)[0].Text = "  ";
						Assert.Throws<UnitNameCannotBeEmptyException>(() => coordinator.Save());
					}
				});

				Assert.Equal("Porch", Api.GetParam(RTConst.PARAMS.DEV_NODENAME, units.Address(0)).ToString());
				Assert.Equal("Garden", Api.GetParam(RTConst.PARAMS.DEV_GROUPNAME, units.Address(0)).ToString());
			}
		}

		/// <summary>
		/// Discovery information for a unit that is never asked, with the parameters the
		/// coordinators read.
		/// </summary>
		private static DiscoveryInformation Offline() {
			// The unit is never contacted, and its parameters are filled in by hand below.
			var info = new DiscoveryInformation(new DiscoveredEventArgs("1", new byte[] { 2, 0, 0, 0, 0, 1 }, IPAddress.Loopback, "Porch", "Yard", "1.0", 60, "Model"));
			info.Parameters = new Dictionary<string, RTParam> {
				{ RTConst.PARAMS.DEV_NODENAME, new RTParam(typeof(string), RTConst.PARAMS.DEV_NODENAME, null, "Porch") },
				{ RTConst.PARAMS.DEV_GROUPNAME, new RTParam(typeof(string), RTConst.PARAMS.DEV_GROUPNAME, null, "Yard") },
				{ RTConst.PARAMS.NET_ADDR, new RTParam(typeof(int), RTConst.PARAMS.NET_ADDR, null, BitConverter.ToInt32(IPAddress.Loopback.GetAddressBytes(), 0)) },
			};
			return info;
		}

		[Fact]
		public void Network_settings_with_DHCP_skip_the_address_checks_and_a_bad_mask_is_refused() {
			var coordinator = new NetworkConfigurationFormCoordinator(Offline());
			coordinator.UnitIPAddress = "not an address";
			coordinator.SubnetMask = "";

			coordinator.UseDHCP = true;
			// With DHCP on, an unparseable address and an empty mask still pass.
			Assert.True(coordinator.Validate());

			coordinator.UseDHCP = false;
			coordinator.UnitIPAddress = "127.0.0.9";
			coordinator.SubnetMask = "mask";
			Assert.Throws<InvalidSubnetException>(() => coordinator.Validate());
		}

		[Fact]
		public void A_field_changed_only_in_letter_case_is_not_dirty() {
			// The stored value has a trailing space, so "PORCH" counts as unchanged only when both
			// case and that space are disregarded.
			var field = new Field(new RTParam(typeof(string), RTConst.PARAMS.DEV_NODENAME, null, "Porch "));

			field.Value = "PORCH";
			Assert.False(field.IsDirty);
			field.Value = "Porch 2";
			Assert.True(field.IsDirty);
		}
	}
}
