/*
 * Tests VPN sessions with the test class as their owner: xUnit makes a new instance for each test,
 * so every test gets fresh office and home sessions and an empty event list, and Dispose destroys
 * both. Events are recorded as office or home plus text, and each connected event stores the P2P
 * handle under that VPN session for later P2P calls.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Xunit;
using zalvoZa;

namespace Tests
{
	/// <summary>
	/// VPN start, search, connect, stop and adapter. Each test has two VPN sessions named after it; the test
	/// class keeps their delegates and records their events.
	/// </summary>
	public class VPNTests : IDisposable
	{
		#region Fields
		IntPtr office = VPN.Create(), home = VPN.Create();
		readonly List<string> events = new List<string>();
		/// <summary>
		/// Each VPN handle to the P2P handle of its current link, filled by onConnected.
		/// </summary>
		readonly Dictionary<IntPtr, IntPtr> p2p = new Dictionary<IntPtr, IntPtr>();
		/// <summary>
		/// What onConnecting answers; a test sets it false to refuse the peer.
		/// </summary>
		bool accept = true;
		readonly VPN.StateChangeEvent onState;
		readonly VPN.PeerConnectingEvent onConnecting;
		readonly VPN.PeerConnectedEvent onConnected;
		readonly VPN.PeerDisconnectedEvent onDisconnected;
		readonly P2P.TextReceivedEvent onText;
		#endregion

		public VPNTests()
		{
			onState = (h, state) => Add(h, "state " + (P2P.States)state);
			onConnecting = (h, p2pHandle, peerName, peerAddrs) => { Add(h, $"connecting {peerName} {peerAddrs}"); return accept; };
			onConnected = (h, p2pHandle, address, port) => { p2p[h] = p2pHandle; Add(h, "connected " + address); };
			// Records whether the P2P handle that ends is the one seen at connect.
			onDisconnected = (h, p2pHandle, errorno) => Add(h, $"disconnected {p2p[h] == p2pHandle} {Pair.ErrorText(errorno)}");
			// Text arrives on a P2P handle, which Add would label home, so it is recorded without
			// a prefix.
			onText = (h, chanid, text) => events.Add($"text {chanid} {text}");
			foreach (IntPtr v in new[] { office, home })
			{
				VPN.RegisterStateChangeEvent(v, onState);
				VPN.RegisterPeerConnectingEvent(v, onConnecting);
				VPN.RegisterPeerConnectedEvent(v, onConnected);
				VPN.RegisterPeerDisconnected(v, onDisconnected);
			}
		}

		void Add(IntPtr h, string text) => events.Add((h == office ? "office " : "home ") + text);

		/// <summary>Names both after the test and starts them; office searches for home forever first.</summary>
		void Start(string test)
		{
			VPN.SetMyName(office, test + "Office");
			VPN.SetMyName(home, test + "Home");
			Assert.Equal(0, VPN.Start(office, (int)P2P.Protocols.ProtoUDP));
			Assert.Equal(0, VPN.Start(home, (int)P2P.Protocols.ProtoBoth));
			// Office searches for two comma-separated names; true lets the search return 0 with
			// office left in StateSearching, though home is not yet searching.
			Assert.Equal(0, VPN.Search(office, "somebody, " + test + "Home", "secret", true));
		}

		[Fact]
		public void TwoSessionsConnectOverLinkedP2PSessions()
		{
			Assert.Equal("No such network adapter", Pair.ErrorText(VPN.SetAdapter(office, int.MaxValue)));
			Assert.Equal(0, VPN.SetAdapter(office, NetworkInterface.LoopbackInterfaceIndex));
			Start("connect");
			Assert.Equal((int)P2P.States.StateSearching, VPN.GetState(office));
			Assert.Equal(0, VPN.Search(home, "connectOffice", "secret", false));
			Assert.Contains("home connecting connectOffice 127.0.0.1", events);
			Assert.Contains("office connected 127.0.0.1", events);
			Assert.Equal((int)P2P.States.StateConnected, VPN.GetState(home));
			// Home's P2P link reports office as its peer and loopback, the adapter office set
			// above, as the peer adapter IP.
			Assert.Equal("connectOffice", Pair.Read(P2P.GetPeerName, p2p[home]));
			Assert.Equal("127.0.0.1", Pair.Read(P2P.GetPeerAdapterIP, p2p[home]));

			// Text sent over home's P2P link is received on office's P2P handle once a callback is
			// registered there.
			P2P.RegisterTextReceivedEvent(p2p[office], onText);
			Assert.Equal(0, P2P.SendText(p2p[home], 2, "over the vpn", true));
			Assert.Contains("text 2 over the vpn", events);
		}

		[Fact]
		public void RefusedPeerLeavesBothUnconnected()
		{
			Start("refused");
			accept = false;
			// A refused peer makes the search fail; office keeps searching and home falls back to
			// started.
			Assert.Equal("Peer not found", Pair.ErrorText(VPN.Search(home, "refusedOffice", "secret", false)));
			Assert.Contains("home connecting refusedOffice 127.0.0.1", events);
			Assert.DoesNotContain(events, e => e.Contains(" connected "));
			Assert.Equal((int)P2P.States.StateSearching, VPN.GetState(office));
			Assert.Equal((int)P2P.States.StateStarted, VPN.GetState(home));
		}

		[Fact]
		public void SearchFindsNobodyElsewhereOrWithAnotherPassword()
		{
			Assert.Equal("Not started", Pair.ErrorText(VPN.Search(home, "x", "secret", false)));
			Start("nobody");
			// A differing password finds nobody, and so does another mediator port with the right
			// one; each failure leaves home started.
			Assert.Equal("Peer not found", Pair.ErrorText(VPN.Search(home, "nobodyOffice", "other", false)));
			VPN.Stop(home);
			VPN.SetMediatorPort(home, 4600);
			Assert.Equal(0, VPN.Start(home, (int)P2P.Protocols.ProtoTCP));
			Assert.Equal("Peer not found", Pair.ErrorText(VPN.Search(home, "nobodyOffice", "secret", false)));
			Assert.Equal((int)P2P.States.StateStarted, VPN.GetState(home));
		}

		[Fact]
		public void StopDisconnectsBothSides()
		{
			Start("stop");
			Assert.Equal(0, VPN.Search(home, "stopOffice", "secret", false));
			// Stopping home disconnects both sides, each naming the P2P handle it connected with;
			// office returns to searching.
			Assert.Equal(0, VPN.Stop(home));
			Assert.Contains("home disconnected True No error", events);
			Assert.Contains("office disconnected True No error", events);
			Assert.Equal((int)P2P.States.StateStopped, VPN.GetState(home));
			Assert.Equal((int)P2P.States.StateSearching, VPN.GetState(office));
		}

		public void Dispose()
		{
			VPN.Destroy(office);
			VPN.Destroy(home);
		}
	}
}
