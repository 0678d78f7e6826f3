/*
 * Checks TCP port forwards between two linked sessions. One theory runs each listening direction:
 * forward 2 of A is aimed at a loopback echo listener, a client connects to the forwarded port,
 * and five bytes must make the round trip. The other test walks StartForward through its refusals
 * in the order they apply: bad index, no link, a UDP type, refusal by the peer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using zalvoZa;

namespace Tests
{
	/// <summary>
	/// P2P port forwards over TCP, on loopback ports that the test takes free.
	/// </summary>
	public class ForwardTests
	{
		[Theory]
		[InlineData((int)P2P.ForwardTypes.TCPLocalListen)]
		[InlineData((int)P2P.ForwardTypes.TCPRemoteListen)]
		public async Task ForwardCarriesBytesBothWays(int forwardType)
		{
			var type = (P2P.ForwardTypes)forwardType;
			using var pair = new Pair("forward" + forwardType);
			var echo = new TcpListener(IPAddress.Loopback, 0);
			echo.Start();
			int echoPort = ((IPEndPoint)echo.LocalEndpoint).Port, listenPort = FreePort();
			bool local = type == P2P.ForwardTypes.TCPLocalListen;
			// TCPLocalListen puts listenPort on the local side and echoPort on the remote side;
			// TCPRemoteListen swaps them, and the user events are then expected on B rather than
			// A.
			string listener = local ? "A" : "B";
			pair.Link();
			IntPtr forward = P2P.GetForward(pair.A, 2);
			P2P.Forward_SetForwardType(forward, (int)type);
			P2P.Forward_SetLocalAddress(forward, "127.0.0.1");
			P2P.Forward_SetRemoteAddress(forward, "127.0.0.1");
			P2P.Forward_SetLocalPort(forward, local ? listenPort : echoPort);
			P2P.Forward_SetRemotePort(forward, local ? echoPort : listenPort);
			Assert.Equal(0, P2P.StartForward(pair.A, 2));
			Assert.True(P2P.Forward_IsOpen(forward));
			Assert.Contains($"B forwardopen 2 {type} 127.0.0.1 {P2P.Forward_GetLocalPort(forward)} 127.0.0.1 {P2P.Forward_GetRemotePort(forward)}", pair.Events);

			using (var client = new TcpClient())
			{
				var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;
				await client.ConnectAsync(IPAddress.Loopback, listenPort, timeout);
				using TcpClient served = await echo.AcceptTcpClientAsync(timeout);
				var buffer = new byte[5];
				await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("hello"), timeout);
				await served.GetStream().ReadExactlyAsync(buffer, timeout);
				await served.GetStream().WriteAsync(buffer, timeout);
				await client.GetStream().ReadExactlyAsync(buffer, timeout);
				Assert.Equal("hello", Encoding.ASCII.GetString(buffer));
				Assert.True(pair.Has(listener + " userconnected 2"));
				// Only in the remote case does the test cut the user itself, through the handle
				// Pair captured; the client must then read 0 bytes, the end of the stream.
				if (!local)
				{
					P2P.ForwardUser_Disconnect(pair.User);
					Assert.Equal(0, await client.GetStream().ReadAsync(buffer, timeout));
				}
			}
			// In the local case the disconnect follows from disposing the client; the event may
			// come from another thread, so WaitFor polls for it.
			pair.WaitFor(listener + " userdisconnected 2 No error");
			echo.Stop();

			Assert.Equal(0, P2P.StopForward(pair.A, 2));
			Assert.False(P2P.Forward_IsOpen(forward));
			Assert.True(pair.Has("A forwardclose 2 No error") && pair.Has("B forwardclose 2 No error"));
		}

		[Fact]
		public void ForwardThatCannotOpenGivesAnError()
		{
			using var pair = new Pair("noforward");
			IntPtr forward = P2P.GetForward(pair.A, 0);
			P2P.Forward_SetLocalPort(forward, FreePort());
			// Index -1 gives no forward, and a bad index is reported before the missing link.
			Assert.Equal(IntPtr.Zero, P2P.GetForward(pair.A, -1));
			Assert.Equal("No forward with this index", Pair.ErrorText(P2P.StartForward(pair.A, 1000)));
			Assert.Equal("Not connected", Pair.ErrorText(P2P.StartForward(pair.A, 0)));
			pair.Link();
			P2P.Forward_SetForwardType(forward, (int)P2P.ForwardTypes.UDPLocalListen);
			Assert.Equal("Forward type not carried by the stand-in", Pair.ErrorText(P2P.StartForward(pair.A, 0)));
			P2P.Forward_SetForwardType(forward, (int)P2P.ForwardTypes.TCPLocalListen);
			pair.Accept = false;
			Assert.Equal("Forward refused by the peer", Pair.ErrorText(P2P.StartForward(pair.A, 0)));
			Assert.False(P2P.Forward_IsOpen(forward));
		}

		/// <summary>
		/// Binding port 0 lets the OS choose a free port; the listener is stopped at once, so the
		/// caller gets a number nothing holds.
		/// </summary>
		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
