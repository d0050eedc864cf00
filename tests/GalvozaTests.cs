/*
 * Unit tests for Galvoza's sockets, queues, tables and text parsing, and for the reply waits in
 * the messaging layer. Each test builds its own objects and releases them in a finally block or a
 * using block. Socket tests use fixed loopback or multicast ports, or ports picked by the system.
 * Receive callbacks run on other threads, so the tests count or collect what arrives and wait on
 * StandIns.WaitFor rather than asserting at once. The constructor runs before every test, because
 * xUnit makes a new instance of the class for each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using CyneTro.Messaging;
using Galvoza.Core.DataConn;
using Galvoza.Core.Utilities;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Galvoza's sockets, queues and utilities, and the reply waits the library's requests rest on.
	/// </summary>
	public class GalvozaTests
	{
		public GalvozaTests() {
			// the library's own code logs as it works
			CyneTro.CyneTro.InitailiseLogging();
		}

		/// <summary>
		/// Registers a 5000 ms reply wait on a node, then checks that a second wait on the same
		/// node throws and that its callback never runs. The 400 ms sleep lets the rejected wait's
		/// 100 ms limit pass before the reply arrives. The first callback must still get the very
		/// object passed to CompleteReply, which Assert.Same checks.
		/// </summary>
		[Fact]
		public void A_rejected_second_wait_leaves_the_first_wait_its_reply() {
			var node = new NetNode(IPAddress.Loopback, 52999);
			RLCPMessage first = null;
			bool secondCalled = false;
			MessageReply.WaitForReply(node, 5000, m => first = m);
			Assert.Throws<Exception>(() => MessageReply.WaitForReply(node, 100, m => secondCalled = true));
			Thread.Sleep(400);

			var reply = new RLCPSetParamReply(1, IPAddress.Loopback, 52999, RLCPResult.Success);
			MessageReply.CompleteReply(node, reply);

			Assert.False(secondCalled);
			Assert.Same(reply, first);
		}

		/// <summary>
		/// Two connections share the same group and port. Closing one must not stop the other: the
		/// single byte the open connection sends must still reach its own receive callback.
		/// </summary>
		[Fact]
		public void Multicast_connections_keep_their_own_sockets() {
			var group = new NetNode("239.255.0.56", 52056);
			var closed = new MulticastConn(group, new NetNode(IPAddress.Any, 52056));
			var open = new MulticastConn(group, new NetNode(IPAddress.Any, 52056));
			int received = 0;
			open.Receive((data, offset, length, time, remote) => Interlocked.Increment(ref received));
			closed.Close();
			try {
				open.Send(new byte[] { 1 }, 0, 1);
				Assert.True(StandIns.WaitFor(() => received > 0));
			} finally {
				open.Close();
			}
		}

		/// <summary>
		/// SockConn is handed a UDP socket that is already bound and connected to the peer. The
		/// peer's 2000 ms ReceiveTimeout makes ReceiveFrom throw instead of hanging if the send
		/// never arrives.
		/// </summary>
		[Fact]
		public void A_connection_over_a_given_socket_sends_to_its_remote_end_and_receives() {
			using(var peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
				peer.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				peer.ReceiveTimeout = 2000;
				var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				sock.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				sock.Connect(peer.LocalEndPoint);
				var conn = new SockConn(sock, true, "given socket");
				var lengths = new List<int>();
				conn.StartReceive((data, offset, length, time) => { lock(lengths) lengths.Add(length); });
				try {
					Assert.True(conn.Send(new byte[] { 1, 2, 3 }, 0, 3));
					EndPoint from = new IPEndPoint(IPAddress.Any, 0);
					// ReceiveFrom fills from with the connection's endpoint, and the peer's 2-byte
					// reply goes back to it.
					Assert.Equal(3, peer.ReceiveFrom(new byte[16], ref from));

					peer.SendTo(new byte[] { 4, 5 }, from);
					// A length of 2 in the list shows the reply came in through the connection's
					// receive side. The list is locked because the callback adds to it on another
					// thread.
					Assert.True(StandIns.WaitFor(() => { lock(lengths) return lengths.Contains(2); }));
				} finally {
					conn.Close();
				}
			}
		}

		/// <summary>
		/// The first listener is closed before anything is sent, so it must hear nothing. On its
		/// first datagram only, the open listener's callback creates a third listener on the same
		/// pair from another task and waits up to 2000 ms for it. addedInTime is false if creating
		/// a listener waits for that callback to finish.
		/// </summary>
		[Fact]
		public void A_closed_UDP_listener_hears_nothing_and_a_callback_may_add_a_listener() {
			var local = new NetNode(IPAddress.Loopback, 52071);
			var remote = new NetNode(IPAddress.Loopback, 52072);
			int closedHeard = 0, openHeard = 0;
			bool addedInTime = false;
			UDPListener added = null;
			var closed = new UDPListener(local, remote, (d, o, l, t) => closedHeard++);
			var open = new UDPListener(local, remote, (d, o, l, t) => {
				// Interlocked.Increment returns the new count, so only the first datagram starts
				// the extra listener.
				if(Interlocked.Increment(ref openHeard) == 1) {
					var adding = Task.Run(() => added = new UDPListener(local, remote, (d2, o2, l2, t2) => { }));
					addedInTime = adding.Wait(2000);
				}
			});
			closed.Close();
			try {
				using(var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
					// The sender binds to the listeners' remote endpoint, so the datagram comes
					// from the address they were given as remote.
					sender.Bind(remote);
					sender.SendTo(new byte[] { 1 }, local);
					Assert.True(StandIns.WaitFor(() => openHeard > 0 && added != null));
				}
				Assert.True(addedInTime);
				Assert.Equal(0, closedHeard);
			} finally {
				open.Close();
				if(added != null) added.Close();
			}
		}

		/// <summary>
		/// A buffer of capacity 1 must take one item without blocking. The Enqueue runs on a task,
		/// so a blocking Enqueue fails the 2000 ms wait instead of hanging the test.
		/// </summary>
		[Fact]
		public void A_bounded_buffer_holds_as_many_items_as_asked() {
			var buffer = new BoundedBuffer<int>(1);

			Assert.True(Task.Run(() => buffer.Enqueue(7)).Wait(2000));
			Assert.Equal(7, buffer.Dequeue());
		}

		/// <summary>
		/// Answers the stop message by posting another message to itself, so the node gets new work
		/// while it is stopping.
		/// </summary>
		private sealed class SelfPostingNode : MsgNode
		{
			protected override void OnMessage(BaseNodeMessage msg) {
				if(msg is StopNodeMessage) {
					PostMessage(new BaseNodeMessage());
				}
			}
		}

		/// <summary>
		/// Dispose must return within 2000 ms even though the handler posts on stop. The 100 ms
		/// sleep lets the node get running before it is disposed.
		/// </summary>
		[Fact]
		public void A_node_whose_handler_posts_to_itself_while_stopping_stops_at_once() {
			var node = new SelfPostingNode();
			node.Start();
			Thread.Sleep(100);

			Stopwatch stopping = Stopwatch.StartNew();
			node.Dispose();

			Assert.True(stopping.ElapsedMilliseconds < 2000);
		}

		[Fact]
		public void NetNode_orders_ports_and_addresses_falls_back_on_a_bad_address_and_loads_its_flags() {
			var node = new NetNode(IPAddress.Parse("1.2.3.4"), 0x1234);
			Assert.Equal(0x3412, node.PortAsUInt16(true));
			Assert.Equal(0x1234, node.PortAsUInt16(false));
			Assert.Equal(0x01020304u, node.AddressAsUInt32(false));
			Assert.Equal(BitConverter.ToUInt32(new byte[] { 1, 2, 3, 4 }, 0), node.AddressAsUInt32(true));

			NetNode withPort = NetNode.ParseAddressString("1.2.3.4x:80");
			Assert.Equal(NetNode.LocalIPv4Address, withPort.Address);
			Assert.Equal(80, withPort.Port);
			Assert.Equal(NetNode.LocalIPv4Address, NetNode.ParseAddressString("1.2.3.4x").Address);

			var loaded = new NetNode();
			loaded.ReadXml(XmlReader.Create(new StringReader("<NetNode><ipAddress>239.255.0.55</ipAddress><port>52055</port></NetNode>")));
			Assert.True(loaded.IsMulticast);
		}

		/// <summary>
		/// With IGNOREWS, the space before the comma is dropped, giving ab and then cd. Input with
		/// a leading comma must still yield cd after two reads. In aabX the match for ab fails at
		/// the first a and must restart at the second, so the position ends at 3, just past the
		/// match.
		/// </summary>
		[Fact]
		public void Text_tokens_skip_spaces_before_a_delimiter_and_empty_fields_and_byte_searches_restart() {
			string token = null;
			var spaced = new TextMsgBuffer(Encoding.ASCII.GetBytes("ab ,cd"));
			spaced.ReadToken(",", ref token, TMBFLAGS.IGNOREWS);
			Assert.Equal("ab", token);
			spaced.ReadToken(",", ref token, TMBFLAGS.IGNOREWS);
			Assert.Equal("cd", token);

			var empty = new TextMsgBuffer(Encoding.ASCII.GetBytes(",cd"));
			empty.ReadToken(",", ref token, TMBFLAGS.IGNOREWS);
			empty.ReadToken(",", ref token, TMBFLAGS.IGNOREWS);
			Assert.Equal("cd", token);

			var bytes = new TextMsgBuffer(Encoding.ASCII.GetBytes("aabX"));
			Assert.True(bytes.AdvanceToBytes(Encoding.ASCII.GetBytes("ab"), 0));
			Assert.Equal(3, bytes.Position);
		}

		/// <summary>
		/// Each (object)1 is a separate box, so Remove has to match the key by equality, not by
		/// reference. The 600 ms sleep outlasts the removed entry's 300 ms, so the re-added 5000 ms
		/// entry must survive that time. Key 2, due in 1 ms, must still expire.
		/// </summary>
		[Fact]
		public void A_timed_table_forgets_a_removed_equal_key_and_expires_an_entry_due_within_a_millisecond() {
			var table = new TimedTable();
			try {
				table.Add((object)1, "old", 300);
				table.Remove((object)1);
				table.Add((object)1, "new", 5000);
				table.Add((object)2, "soon", 1);

				Assert.True(StandIns.WaitFor(() => !table.ContainsKey(2)));
				Thread.Sleep(600);
				Assert.Equal("new", table[1]);
			} finally {
				table.Dispose();
			}
		}

		/// <summary>
		/// Assert.Same requires the wrapper's Table to be the same object the wrapped table holds,
		/// not a copy.
		/// </summary>
		[Fact]
		public void A_synchronized_lookup_table_hands_out_the_wrapped_table() {
			var table = new LookupTable();
			table.AddEntry("a", 1);

			Assert.Same(table.Table, LookupTable.Synchronized(table).Table);
		}

		/// <summary>
		/// The map file holds a hexadecimal code and a name on each line. 8001 read as hex is
		/// 0x8001 = 32769, above the signed 16-bit maximum of 32767. Looking up small for Small
		/// shows names match regardless of case.
		/// </summary>
		[Fact]
		public void A_name_maps_to_a_code_above_0x7FFF() {
			string file = Path.GetTempFileName();
			try {
				File.WriteAllText(file, "8001 Big\n0001 Small\n");
				var mapper = new StringMapper();
				mapper.AddMap(new Map(1, file));
				mapper.LoadMapTables();

				Assert.Equal(0x8001, mapper.StringToValue(1, "Big"));
				Assert.Equal(1, mapper.StringToValue(1, "small"));
			} finally {
				File.Delete(file);
			}
		}
	}
}
