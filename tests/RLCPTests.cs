/*
 * Checks that every RLCP message kind survives Serialise followed by RLCPMessage.Create with all
 * its public properties intact, that Create throws InvalidDataException on a truncated, unknown,
 * mismatched or empty buffer, and that MakeDigest is an HMAC-SHA256 keyed by the token over the
 * destination bytes. Messages feeds the round-trip theory one message per case, and the theory
 * compares properties by reflection, checking TokenDigest on its own against a freshly made
 * digest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CyneTro.Messaging;
using Xunit;

namespace Tests
{
	public class RLCPTests
	{
		/// <summary>
		/// Serves both as each message's source address and as the destination whose bytes are
		/// digested.
		/// </summary>
		private static readonly IPAddress From = IPAddress.Parse("127.0.0.1");
		private static readonly byte[] Mac = { 2, 0, 0, 0, 0, 7 };

		/// <summary>
		/// xUnit builds a new instance for each test, so logging is set up before every one.
		/// </summary>
		public RLCPTests() {
			// the library's own code logs as it works
			CyneTro.CyneTro.InitailiseLogging();
		}

		/// <summary>
		/// SetParam appears with a string, an int, a uint and a bool value, and 4000000000u is
		/// above int.MaxValue, so a value that would not fit a signed int is covered too.
		/// </summary>
		public static IEnumerable<object[]> Messages() {
			RLCPMessage[] all = {
				new RLCPAlive(2, From, 52055),
				new RLCPDiscover(3, From, 52055),
				new RLCPGetStatus(4, From, 52055),
				new RLCPGetParam(5, From, 52055, "DEV_NODENAME"),
				new RLCPSetParam(6, From, 52055, "DEV_NODENAME", "Porch"),
				new RLCPSetParam(6, From, 52055, "NET_ADDR", -16777088),
				new RLCPSetParam(6, From, 52055, "MAN_POWER", 4000000000u),
				new RLCPSetParam(6, From, 52055, "NET_DHCP", true),
				new RLCPControl(7, From, 52055, RLCPFunction.Deterrent, RLCPState.On, 1, 70000, new byte[] { 1, 2, 3 }),
				new RLCPLightControl(8, From, 52055, RLCPState.On, 80, 30, true),
				new RLCPRelayControl(9, From, 52055, RLCPState.Off, 10),
				new RLCPDeterControl(10, From, 52055, RLCPState.On, 5, true, DeterMode.Pulsed, DeterSpeed.Fast),
				new RLCPBoostControl(11, From, 52055),
				new RLCPNetConfig(12, From, 52055, Mac, IPAddress.Parse("127.0.0.9"), IPAddress.Parse("255.255.255.0"), IPAddress.Parse("127.0.0.254"), true),
				new RLCPDiscoverReply(13, From, 52055, Mac, IPAddress.Parse("127.0.0.2"), "Gate", "Yard", "1.0", 93784, "Model"),
				new RLCPAliveNotify(14, From, 52055, "Gate", "Yard", true, false),
				new RLCPEventNotify(15, From, 52055, RLCPSource.Photocell, RLCPState.On, RLCPMode.Light, 80, 30, "Yard"),
				new RLCPGetStatusReply(16, From, 52055, 80, true, false),
				new RLCPGetParamReply(17, From, 52055, "DEV_TOKEN", null),
				new RLCPSetParamReply(18, From, 52055, RLCPResult.Failure),
				new RLCPControlReply(RLCPCmd.DeterControl, 19, From, 52055, RLCPResult.Success),
			};
			// MemberData wants rows of arguments, so each message becomes a one-element object
			// array.
			foreach(RLCPMessage mess in all) {
				yield return new object[] { mess };
			}
		}

		[Theory]
		[MemberData(nameof(Messages))]
		public void Each_message_read_back_from_a_receive_buffer_gives_every_field(object message) {
			RLCPMessage sent = (RLCPMessage)message;
			byte[] dest = From.GetAddressBytes();
			byte[] wire = sent.Serialise(dest, "secret");
			// the receive buffer is larger than the message, as the connections hand it on
			byte[] buffer = new byte[2048];
			// The rest of the 2048 bytes stay zero, so Create has to find the message's end itself
			// and cannot go by the buffer's length.
			Array.Copy(wire, buffer, wire.Length);

			RLCPMessage read = RLCPMessage.Create(buffer);

			Assert.IsType(sent.GetType(), read);
			foreach(var prop in sent.GetType().GetProperties()) {
				if(prop.Name == "TokenDigest") {
					continue;
				}
				object expected = prop.GetValue(sent);
				object actual = prop.GetValue(read);
				// Arrays compare by reference under Equals, so collections are compared element by
				// element; a string is also IEnumerable but compares by value.
				if(expected is IEnumerable && !(expected is string)) {
					Assert.Equal((IEnumerable)expected, (IEnumerable)actual);
				} else {
					Assert.Equal(expected, actual);
				}
			}
			Assert.Equal(RLCPMessage.MakeDigest("secret", dest), read.TokenDigest);
		}

		[Fact]
		public void Create_refuses_a_buffer_without_a_whole_known_message() {
			// An empty destination and a null token, since only the layout matters here.
			byte[] wire = new RLCPGetParam(5, From, 52055, "DEV_NODENAME").Serialise(new byte[0], null);

			byte[] shortBody = new byte[wire.Length - 1];
			Array.Copy(wire, shortBody, shortBody.Length);
			byte[] shortHeader = new byte[RLCPMessage.HEADER_SIZE - 1];
			Array.Copy(wire, shortHeader, shortHeader.Length);
			byte[] unknown = (byte[])wire.Clone();
			// Overwrites offset 5 with 99, giving a buffer whose message the test expects Create
			// not to know.
			unknown[5] = 99;
			byte[] notifiedRequest = (byte[])wire.Clone();
			// Marks a request message as a notification, a pairing the test expects Create to
			// refuse.
			notifiedRequest[6] = (byte)RLCPCmdType.Notifiction;

			Assert.Throws<InvalidDataException>(() => RLCPMessage.Create(shortBody));
			Assert.Throws<InvalidDataException>(() => RLCPMessage.Create(shortHeader));
			Assert.Throws<InvalidDataException>(() => RLCPMessage.Create(unknown));
			Assert.Throws<InvalidDataException>(() => RLCPMessage.Create(notifiedRequest));
			// All zeros, the same size as a receive buffer.
			Assert.Throws<InvalidDataException>(() => RLCPMessage.Create(new byte[2048]));
		}

		[Fact]
		public void A_token_digest_differs_from_no_token_and_from_another_destination() {
			byte[] dest = From.GetAddressBytes();

			Assert.NotEqual(RLCPMessage.MakeDigest(null, dest), RLCPMessage.MakeDigest("secret", dest));
			// A null and an empty token give one digest.
			Assert.Equal(RLCPMessage.MakeDigest(null, dest), RLCPMessage.MakeDigest(string.Empty, dest));
			Assert.NotEqual(RLCPMessage.MakeDigest("secret", dest), RLCPMessage.MakeDigest("secret", new byte[0]));
			// keyed by the token, not the token hashed in front of the data
			Assert.Equal(new HMACSHA256(Encoding.UTF8.GetBytes("secret")).ComputeHash(dest), RLCPMessage.MakeDigest("secret", dest));
		}
	}
}
