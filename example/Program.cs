/*
 * Runs two demonstrations against the zalvoZa wrapper. Two P2P sessions on one host are named
 * crosswise and started; Alice searches, links with the peer description her search returned and
 * sends Bob a text. Then two VPN sessions start and search for each other. Callbacks print each
 * event, and every result passes through Check, which only prints, so a failed step does not stop
 * the run.
 */
using System;
using System.Text;
using zalvoZa;

namespace Example
{
	/// <summary>
	/// Two P2P sessions on one mediator find and link to each other and pass a text; then two VPN
	/// sessions find each other. Every delegate is kept in a field while its session exists.
	/// </summary>
	class Program
	{
		#region Fields
		static readonly P2P.StateChangeEvent onState = (h, state) => Console.WriteLine($"{Name(h)}: state {StateText(state)}");
		static readonly P2P.SearchDoneEvent onSearchDone = OnSearchDone;
		static readonly P2P.LinkDoneEvent onLinkDone = (h, address, port, errorno) => Console.WriteLine($"{Name(h)}: linked to {address}:{port} ({ErrorText(errorno)})");
		static readonly P2P.TextReceivedEvent onText = (h, chanid, text) => Console.WriteLine($"{Name(h)}: text on channel {chanid}: {text}");
		static readonly VPN.PeerConnectedEvent onPeerConnected = OnPeerConnected;
		/// <summary>
		/// Written by OnSearchDone; Main hands it to Link right after Search returns, so if no
		/// search result has arrived by then it is still empty.
		/// </summary>
		static string peerXML = "";
		#endregion

		static void Main()
		{
			#region P2P
			IntPtr alice = P2P.Create(), bob = P2P.Create();
			// Each tuple is handle, own name, peer name and UDP port; the two ports differ so both
			// sessions can run on one host.
			foreach (var (h, me, peer, port) in new[] { (alice, "Alice", "Bob", 5001), (bob, "Bob", "Alice", 5002) })
			{
				P2P.SetUDPPort(h, port);
				P2P.SetMyName(h, me);
				P2P.SetPeerName(h, peer);
				P2P.RegisterStateChangeEvent(h, onState);
				P2P.RegisterSearchDoneEvent(h, onSearchDone);
				P2P.RegisterLinkDoneEvent(h, onLinkDone);
				P2P.RegisterTextReceivedEvent(h, onText);
				Check(P2P.Start(h, (int)P2P.Protocols.ProtoBoth));
			}
			Check(P2P.Search(alice, ""));
			Check(P2P.Link(alice, peerXML));
			Check(P2P.SendText(alice, 1, "Hello Bob", true));
			P2P.Stop(alice);
			P2P.Stop(bob);
			P2P.Destroy(alice);
			P2P.Destroy(bob);
			#endregion

			#region VPN
			IntPtr office = VPN.Create(), home = VPN.Create();
			VPN.SetMyName(office, "Office");
			VPN.SetMyName(home, "Home");
			foreach (IntPtr v in new[] { office, home })
			{
				VPN.RegisterPeerConnectedEvent(v, onPeerConnected);
				Check(VPN.Start(v, (int)P2P.Protocols.ProtoUDP));
			}
			// Office searches with true, home with false; VPNTests shows a true search leaving the
			// session in StateSearching, which lets home's later search find it.
			Check(VPN.Search(office, "Home", "secret", true));
			Check(VPN.Search(home, "Office", "secret", false));
			VPN.Stop(office);
			VPN.Stop(home);
			VPN.Destroy(office);
			VPN.Destroy(home);
			#endregion
		}

		#region Events
		static void OnSearchDone(IntPtr h, string peerName, string xml, string customData, int errorno)
		{
			Console.WriteLine($"{Name(h)}: search for {peerName} done ({ErrorText(errorno)}): {xml}");
			peerXML = xml;
		}

		static void OnPeerConnected(IntPtr h, IntPtr p2pHandle, string address, int port)
		{
			var peer = new StringBuilder(256);
			// p2pHandle is the P2P session carrying this VPN link, so the P2P getter reads the
			// peer's name from it.
			P2P.GetPeerName(p2pHandle, peer);
			Console.WriteLine($"VPN: peer {peer} connected at {address}:{port}");
		}
		#endregion

		#region Helpers
		static string Name(IntPtr h)
		{
			var name = new StringBuilder(256);
			P2P.GetMyName(h, name);
			return name.ToString();
		}

		static string StateText(int state)
		{
			var text = new StringBuilder(256);
			P2P.StateText(IntPtr.Zero, state, text);
			return text.ToString();
		}

		static string ErrorText(int errorno)
		{
			var text = new StringBuilder(256);
			P2P.ErrorText(IntPtr.Zero, errorno, text);
			return text.ToString();
		}

		/// <summary>
		/// Zero is success; any other number is printed with its text and the run goes on.
		/// </summary>
		static void Check(int errorno)
		{
			if (errorno != 0)
				Console.WriteLine($"error {errorno}: {ErrorText(errorno)}");
		}
		#endregion
	}
}
