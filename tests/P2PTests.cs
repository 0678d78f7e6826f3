/*
 * Exercises the P2P wrapper one feature at a time, each test on its own Pair so names and recorded
 * events do not mix. Most tests first assert the error a call gives before start or link, then
 * link and check both return values and the exact event strings. Many compare only the last few
 * events through TakeLast, so earlier events do not disturb the check.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;
using zalvoZa;

namespace Tests
{
	/// <summary>
	/// P2P sessions, settings, search, link, ping, text, data, files, bandwidth and adapters,
	/// through the wrapper's calls as a caller makes them.
	/// </summary>
	public class P2PTests
	{
		#region Session, start and stop
		[Fact]
		public void DestroyEndsTheLinkOfItsPeer()
		{
			using var pair = new Pair("destroy");
			pair.Link();
			P2P.Destroy(pair.B);
			// Zeroing B keeps Pair.Dispose from destroying the handle again; A is already
			// disconnected when Destroy returns.
			pair.B = IntPtr.Zero;
			Assert.Equal((int)P2P.States.StateDisconnected, P2P.GetState(pair.A));
			Assert.NotEqual(0, P2P.SendText(pair.A, 1, "gone", true));
		}

		[Fact]
		public void StartMapsThePortsAndStopRaisesStopped()
		{
			using var pair = new Pair("start");
			// 0 names no protocol, so Start fails without events; the later event list begins at
			// StateStarted.
			int errorno = P2P.Start(pair.A, 0);
			Assert.Equal("Unknown protocol", Pair.ErrorText(errorno));
			P2P.SetTCPPort(pair.A, 4100);
			P2P.SetUDPPort(pair.A, 4101);
			Assert.Equal(0, P2P.Start(pair.A, (int)P2P.Protocols.ProtoTCP));
			P2P.Stop(pair.A);
			// The mapping reports loopback for both addresses and both ports set above, though
			// only TCP was started.
			Assert.Equal(new[] { "A state StateStarted", "A mapping 127.0.0.1 127.0.0.1 4100 4101", "A state StateStopped", "A stopped No error" }, pair.Events);
			Assert.Equal((int)P2P.States.StateStopped, P2P.GetState(pair.A));
		}
		#endregion

		#region Search and link
		[Fact]
		public void SearchFindsThePeerOnItsOwnMediatorOnly()
		{
			using var pair = new Pair("search");
			Assert.Equal("Not started", Pair.ErrorText(P2P.Search(pair.A, "custom")));
			// B moves to mediator port 4200 while A keeps its own, so A's first search finds
			// nothing and leaves PeerXML empty.
			P2P.SetMediatorPort(pair.B, 4200);
			pair.Start(P2P.Protocols.ProtoBoth, P2P.Protocols.ProtoTCP);
			Assert.Equal(0, P2P.Search(pair.A, "custom"));
			Assert.Contains("A searchdone searchB custom Peer not found", pair.Events);
			Assert.Equal("", pair.PeerXML);

			P2P.SetMediatorPort(pair.A, 4200);
			P2P.SetTCPPort(pair.B, 4300);
			// On the same mediator the search succeeds, and the XML carries B's name and B's TCP
			// port 4300.
			Assert.Equal(0, P2P.Search(pair.A, "custom"));
			Assert.Contains("A searchstart 2", pair.Events);
			Assert.Contains("A searchdone searchB custom No error", pair.Events);
			Assert.Contains("<name>searchB</name>", pair.PeerXML);
			Assert.Contains("4300", pair.PeerXML);
			Assert.Equal((int)P2P.States.StateSearchDone, P2P.GetState(pair.A));
		}

		[Fact]
		public void LinkNeedsTheSamePasswordAndDisconnectEndsIt()
		{
			using var pair = new Pair("link");
			P2P.SetUDPPort(pair.B, 4400);
			P2P.SetPassword(pair.A, (int)P2P.Encryptions.EncAES256, "secret");
			P2P.SetPassword(pair.B, (int)P2P.Encryptions.EncAES256, "other");
			pair.Start();
			Assert.Equal(0, P2P.Search(pair.A, ""));
			Assert.Equal(0, P2P.Link(pair.A, pair.PeerXML));
			// A differing password still lets Link return 0; the failure shows in linkdone with an
			// empty address and port 0.
			Assert.Contains("A linkdone  0 Password or encryption differs", pair.Events);
			Assert.Equal((int)P2P.ConnectionTypes.ConnectionUnspecified, P2P.GetConnectionType(pair.A));

			P2P.SetPassword(pair.B, (int)P2P.Encryptions.EncAES256, "secret");
			Assert.Equal(0, P2P.Link(pair.A, pair.PeerXML));
			Assert.Contains("A linkdone 127.0.0.1 4400 No error", pair.Events);
			Assert.Equal((int)P2P.ConnectionTypes.ConnectionUDPDirect, P2P.GetConnectionType(pair.B));
			P2P.Disconnect(pair.B);
			// Both sides pass through Disconnecting before either reaches Disconnected, B first at
			// each step.
			Assert.Equal(new[] { "B state StateDisconnecting", "A state StateDisconnecting", "B state StateDisconnected", "A state StateDisconnected" }, pair.Events.TakeLast(4));
			Assert.Equal((int)P2P.ConnectionTypes.ConnectionUnspecified, P2P.GetConnectionType(pair.A));
		}

		[Fact]
		public void LinkIsTCPWhenOneSideHasNoUDP()
		{
			using var pair = new Pair("tcplink");
			P2P.SetTCPPort(pair.B, 4500);
			pair.Start(P2P.Protocols.ProtoTCP, P2P.Protocols.ProtoBoth);
			// XML without a peer fails at once, unlike the password mismatch in the test above.
			Assert.Equal("Peer not found", Pair.ErrorText(P2P.Link(pair.B, "<peer></peer>")));
			Assert.Equal(0, P2P.Search(pair.A, ""));
			Assert.Equal(0, P2P.Link(pair.A, pair.PeerXML));
			Assert.Contains("A linkdone 127.0.0.1 4500 No error", pair.Events);
			// A started with TCP only, so the link is TCP direct to B's port 4500.
			Assert.Equal((int)P2P.ConnectionTypes.ConnectionTCPDirect, P2P.GetConnectionType(pair.A));
		}
		#endregion

		#region Ping, text and data
		[Fact]
		public void PingTextAndDataReachThePeerOnlyWhenLinked()
		{
			using var pair = new Pair("text");
			pair.Start();
			Assert.Equal("Not connected", Pair.ErrorText(P2P.SendText(pair.A, 1, "early", true)));
			Assert.NotEqual(0, P2P.Ping(pair.A));
			pair.Link();
			Assert.Equal(0, P2P.Ping(pair.A));
			Assert.Equal(0, P2P.SendText(pair.A, 3, "hello", true));
			Assert.Equal(0, P2P.SendData(pair.B, 4, "bytes", 5, false));
			// Ping and text go from A to B, data from B to A together with its length.
			Assert.Equal(new[] { "B ping", "B text 3 hello", "A data 4 bytes 5" }, pair.Events.TakeLast(3));
		}
		#endregion

		#region Files
		[Fact]
		public void FileArrivesWholeAndResumeWritesOnlyTheRest()
		{
			using var pair = new Pair("file");
			using var folder = new TempFolder();
			// 12388 bytes of a repeating pattern, enough for B to report progress more than once.
			byte[] content = Enumerable.Range(0, 12388).Select(i => (byte)(i * 7)).ToArray();
			string local = folder.File("local.bin"), remote = folder.File("remote.bin");
			File.WriteAllBytes(local, content);
			Assert.Equal("Not connected", Pair.ErrorText(P2P.SendFile(pair.A, 1, local, remote, false)));
			pair.Link();
			Assert.Equal(0, P2P.SendFile(pair.A, 1, local, remote, false));
			Assert.Equal(content, File.ReadAllBytes(remote));
			Assert.Contains("A filesend 1 12388", pair.Events);
			Assert.Contains("B filereceive 1 12388", pair.Events);
			Assert.True(pair.Events.Count(e => e.StartsWith("B progress 1 ")) > 1);
			Assert.Equal(new[] { "A progress 1 12388 12388", "B progress 1 12388 12388", "A filedone 1 No error", "B filedone 1 No error" }, pair.Events.TakeLast(4));

			// With resume the receiver keeps its first 5000 bytes, here zeros, and only the rest
			// of the file is written after them.
			File.WriteAllBytes(remote, new byte[5000]);
			Assert.Equal(0, P2P.SendFile(pair.A, 1, local, remote, true));
			Assert.Equal(new byte[5000].Concat(content.Skip(5000)), File.ReadAllBytes(remote));
		}

		[Fact]
		public void RefusedOrMissingFileWritesNothing()
		{
			using var pair = new Pair("refuse");
			using var folder = new TempFolder();
			string local = folder.File("local.txt"), remote = folder.File("remote.txt");
			File.WriteAllText(local, "content");
			pair.Link();
			Assert.Equal("Cannot read the local file", Pair.ErrorText(P2P.SendFile(pair.A, 1, folder.File("missing"), remote, false)));
			pair.Accept = false;
			// With Accept false SendFile still returns 0; the refusal shows only in both filedone
			// events, and no remote file is created.
			Assert.Equal(0, P2P.SendFile(pair.A, 1, local, remote, false));
			Assert.False(File.Exists(remote));
			Assert.Equal(new[] { "A filesend 1 7", "A filedone 1 Transfer refused", "B filedone 1 Transfer refused" }, pair.Events.TakeLast(3));
		}
		#endregion

		#region Bandwidth and adapters
		[Fact]
		public void BandwidthCountsTheTrafficSinceTheReset()
		{
			using var pair = new Pair("bandwidth");
			pair.Start();
			// The bandwidth test needs a link; after it, channel 5 counts on both sides while
			// channel 6, never used, counts 0.
			Assert.NotEqual(0, P2P.TestBandwidth(pair.A, 5, 1000));
			pair.Link();
			P2P.BandwidthReset(pair.A, 5);
			Assert.Equal(0, P2P.TestBandwidth(pair.A, 5, 100000));
			Assert.True(P2P.Bandwidth(pair.A, 5) > 0);
			Assert.True(P2P.Bandwidth(pair.B, 5) > 0);
			Assert.Equal(0, P2P.Bandwidth(pair.A, 6));
			P2P.BandwidthReset(pair.B, 5);
			Assert.Equal(0, P2P.Bandwidth(pair.B, 5));
		}

		[Fact]
		public void PeerAdapterIsTheOneThePeerSet()
		{
			using var pair = new Pair("adapter");
			string loopback = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Name;
			Assert.Equal("No such network adapter", Pair.ErrorText(P2P.SetVPNadapter(pair.A, "no-such-adapter")));
			Assert.Equal(0, P2P.SetVPNadapter(pair.B, loopback));
			// Adapter data arrives with the link and only from a side that set one: A sees B's
			// loopback IP and a MAC address, B sees nothing.
			Assert.Equal("", Pair.Read(P2P.GetPeerAdapterIP, pair.A));
			pair.Link();
			Assert.Equal("127.0.0.1", Pair.Read(P2P.GetPeerAdapterIP, pair.A));
			Assert.Matches("^([0-9a-f]{2}:){5}[0-9a-f]{2}$", Pair.Read(P2P.GetPeerAdapterMAC, pair.A));
			Assert.Equal("", Pair.Read(P2P.GetPeerAdapterIP, pair.B));
		}
		#endregion
	}

	/// <summary>A folder of the test's own under the temporary folder, deleted after it.</summary>
	sealed class TempFolder : IDisposable
	{
		/// <summary>
		/// Each instance gets a new unique folder whose name starts with zalvoza.
		/// </summary>
		readonly string path = Directory.CreateTempSubdirectory("zalvoza").FullName;

		public string File(string name) => Path.Combine(path, name);

		/// <summary>
		/// Deletes recursively, together with whatever files the test wrote.
		/// </summary>
		public void Dispose() => Directory.Delete(path, true);
	}
}
