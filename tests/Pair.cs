/*
 * Builds two P2P sessions that know each other by name and records every event either one raises
 * into one shared list as plain text. The constructor makes one delegate per event and registers
 * the same delegate on both sessions; Add tells A from B by handle. Callbacks that answer a
 * question return Accept, and the last connected user is kept for the test. Start and Link wrap
 * the usual setup in assertions, and Dispose destroys whatever handles a test has not zeroed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using zalvoZa;

namespace Tests
{
	/// <summary>
	/// Two P2P sessions, A and B, named after the test, with MyName and PeerName set crosswise. Their
	/// events are recorded as text ("B text 1 hello"), with error numbers through ErrorText; every
	/// delegate is kept in a field for as long as the sessions exist.
	/// </summary>
	sealed class Pair : IDisposable
	{
		#region Fields
		/// <summary>
		/// Public and writable so a test that destroys a session itself can zero its handle.
		/// </summary>
		public IntPtr A = P2P.Create(), B = P2P.Create();
		public readonly List<string> Events = new List<string>();
		/// <summary>
		/// Set by the search done callback of either session; the latest search wins.
		/// </summary>
		public string PeerXML = "";
		public IntPtr User;
		/// <summary>What FileSend, FileReceive, ForwardOpen and UserConnected answer.</summary>
		public bool Accept = true;
		readonly P2P.StateChangeEvent onState;
		readonly P2P.NewUPNPMappingEvent onMapping;
		readonly P2P.SearchStartEvent onSearchStart;
		readonly P2P.SearchDoneEvent onSearchDone;
		readonly P2P.LinkDoneEvent onLinkDone;
		readonly P2P.StoppedEvent onStopped;
		readonly P2P.PingEvent onPing;
		readonly P2P.TextReceivedEvent onText;
		readonly P2P.DataReceivedEvent onData;
		readonly P2P.FileSendEvent onFileSend;
		readonly P2P.FileReceiveEvent onFileReceive;
		readonly P2P.FileProgressEvent onFileProgress;
		readonly P2P.FileDoneEvent onFileDone;
		readonly P2P.ForwardOpenEvent onForwardOpen;
		readonly P2P.ForwardCloseEvent onForwardClose;
		readonly P2P.UserConnectedEvent onUserConnected;
		readonly P2P.UserDisconnectedEvent onUserDisconnected;
		#endregion

		public Pair(string name)
		{
			// States and forward types print as enum names and error numbers as ErrorText, so
			// tests compare readable strings.
			onState = (h, state) => Add(h, "state " + (P2P.States)state);
			onMapping = (h, ext, local, tcp, udp) => Add(h, $"mapping {ext} {local} {tcp} {udp}");
			onSearchStart = (h, binds) => Add(h, "searchstart " + binds);
			// PeerXML is stored before the event is recorded, so once searchdone is in Events the
			// XML is there too.
			onSearchDone = (h, peer, xml, custom, errorno) => { PeerXML = xml; Add(h, $"searchdone {peer} {custom} {ErrorText(errorno)}"); };
			onLinkDone = (h, address, port, errorno) => Add(h, $"linkdone {address} {port} {ErrorText(errorno)}");
			onStopped = (h, errorno) => Add(h, "stopped " + ErrorText(errorno));
			onPing = h => Add(h, "ping");
			onText = (h, chanid, text) => Add(h, $"text {chanid} {text}");
			onData = (h, chanid, data, len) => Add(h, $"data {chanid} {data} {len}");
			onFileSend = (h, chanid, file, size) => Add(h, $"filesend {chanid} {size}", Accept);
			onFileReceive = (h, chanid, file, size) => Add(h, $"filereceive {chanid} {size}", Accept);
			onFileProgress = (h, chanid, position, size) => Add(h, $"progress {chanid} {position} {size}");
			onFileDone = (h, chanid, errorno) => Add(h, $"filedone {chanid} {ErrorText(errorno)}");
			onForwardOpen = (h, id, type, laddr, lport, raddr, rport) => Add(h, $"forwardopen {id} {(P2P.ForwardTypes)type} {laddr} {lport} {raddr} {rport}", Accept);
			onForwardClose = (h, id, errorno) => Add(h, $"forwardclose {id} {ErrorText(errorno)}");
			// The user is kept even when Accept refuses it.
			onUserConnected = (h, id, chanid, user) => { User = user; return Add(h, $"userconnected {id}", Accept); };
			onUserDisconnected = (h, id, chanid, user, errorno) => Add(h, $"userdisconnected {id} {ErrorText(errorno)}");
			// Names are the test name plus A or B, so each pair looks only for its own partner.
			foreach (var (h, me, peer) in new[] { (A, name + "A", name + "B"), (B, name + "B", name + "A") })
			{
				P2P.SetMyName(h, me);
				P2P.SetPeerName(h, peer);
				P2P.RegisterStateChangeEvent(h, onState);
				P2P.RegisterNewUPNPMappingEvent(h, onMapping);
				P2P.RegisterSearchStartEvent(h, onSearchStart);
				P2P.RegisterSearchDoneEvent(h, onSearchDone);
				P2P.RegisterLinkDoneEvent(h, onLinkDone);
				P2P.RegisterStoppedEvent(h, onStopped);
				P2P.RegisterPingEvent(h, onPing);
				P2P.RegisterTextReceivedEvent(h, onText);
				P2P.RegisterDataReceivedEvent(h, onData);
				P2P.RegisterFileSendEvent(h, onFileSend);
				P2P.RegisterFileReceiveEvent(h, onFileReceive);
				P2P.RegisterFileProgressEvent(h, onFileProgress);
				P2P.RegisterFileDoneEvent(h, onFileDone);
				P2P.RegisterForwardOpenEvent(h, onForwardOpen);
				P2P.RegisterForwardCloseEvent(h, onForwardClose);
				P2P.RegisterUserConnectedEvent(h, onUserConnected);
				P2P.RegisterUserDisconnectedEvent(h, onUserDisconnected);
			}
		}

		#region Helpers
		/// <summary>
		/// Any handle other than A counts as B. The lock guards against events added from other
		/// threads; the return value becomes the callback's answer.
		/// </summary>
		bool Add(IntPtr h, string text, bool answer = true)
		{
			lock (Events)
				Events.Add((h == A ? "A " : "B ") + text);
			return answer;
		}

		public bool Has(string text)
		{
			lock (Events)
				return Events.Contains(text);
		}

		/// <summary>Waits for an event raised on another thread.</summary>
		public void WaitFor(string text)
		{
			// Up to 500 polls 10 ms apart, about five seconds, then fails with every recorded
			// event in the message.
			for (int i = 0; i < 500 && !Has(text); i++)
				Thread.Sleep(10);
			Assert.True(Has(text), text + " in " + string.Join(", ", Events));
		}

		public void Start(P2P.Protocols a = P2P.Protocols.ProtoBoth, P2P.Protocols b = P2P.Protocols.ProtoBoth)
		{
			Assert.Equal(0, P2P.Start(A, (int)a));
			Assert.Equal(0, P2P.Start(B, (int)b));
		}

		/// <summary>Starts both unless started, then A searches and links with the peerXML that SearchDoneEvent gave.</summary>
		public void Link()
		{
			// Starts only from the stopped state, so a pair a test already started with other
			// protocols is linked as it is.
			if (P2P.GetState(A) == (int)P2P.States.StateStopped)
				Start();
			Assert.Equal(0, P2P.Search(A, ""));
			Assert.Equal(0, P2P.Link(A, PeerXML));
			// B being connected confirms the link from the other side.
			Assert.Equal((int)P2P.States.StateConnected, P2P.GetState(B));
		}

		public static string ErrorText(int errorno)
		{
			var text = new StringBuilder(256);
			P2P.ErrorText(IntPtr.Zero, errorno, text);
			return text.ToString();
		}

		/// <summary>
		/// Adapts any getter that fills a StringBuilder, such as GetPeerAdapterIP, to a string.
		/// </summary>
		public static string Read(Action<IntPtr, StringBuilder> get, IntPtr h)
		{
			var text = new StringBuilder(256);
			get(h, text);
			return text.ToString();
		}

		public void Dispose()
		{
			foreach (IntPtr h in new[] { A, B }.Where(h => h != IntPtr.Zero))
				P2P.Destroy(h);
		}
		#endregion
	}
}
