/*
 * Declares the managed bindings to a native peer-to-peer library. Every member of P2P is either a
 * static extern import or a callback delegate, so no state lives in managed code and each call
 * goes straight to the DLL named by ZALVOZA_DLL. A session starts with Create. Its IntPtr is the
 * first argument to every P2P_ call until Destroy releases it. GetForward turns that handle plus
 * an index into a second handle for the Forward_ calls. Per-user handles arrive only through the
 * UserConnected and UserDisconnected callbacks. Enum values cross the boundary as plain ints, and
 * text results come back through caller-supplied StringBuilder buffers.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace zalvoZa
{
    // Simple wrapper class for P2P component, please note that all
    // events are called in a thread, so the eventhandlers for events
    // must be thread-safe. If you need to call GUI-stuff, incorporate
    // invoke in the event to synchronize to main thread.

    // All functions return an errorno as result, 0 means no error. The
    // actual error can be read as string with ErrorText

    class P2P
    {
        /// <summary>
        /// Every import below names this constant, so moving the library means changing only this
        /// string. The path is relative and is not checked at compile time. The runtime loads the
        /// DLL lazily, when the first imported function is called, so a wrong path shows up then as
        /// a DllNotFoundException rather than at startup.
        /// </summary>
        public const string ZALVOZA_DLL = @"..\..\..\..\bin\Windows_x64_dll\zalvoZa.DLL";

        // Enumerations

        public enum States
        {
            /// <summary>
            /// Casting the int from GetState, or the state argument of StateChangeEvent, to this
            /// enum never throws in C#. A code outside 0 to 7 simply gives an unnamed enum value,
            /// so a switch over these members needs a default branch.
            /// </summary>
            StateStopped = 0,
            StateStarted = 1,
            StateSearching = 2,
            StateSearchDone = 3,
            StateLinking = 4,
            StateConnected = 5,
            StateDisconnecting = 6,
            StateDisconnected = 7
        }

        /// <summary>
        /// Passed as the int encryption argument of SetPassword; for example,
        /// (int)Encryptions.EncAES256 sends 3. EncNone is 0, so an unassigned field of this type
        /// equals EncNone.
        /// </summary>
        public enum Encryptions
        {
            EncNone = 0,
            EncAES128 = 1,
            EncAES192 = 2,
            EncAES256 = 3
        }

        /// <summary>
        /// Start takes this as its int protocol argument. The values behave as bit flags: ProtoTCP
        /// (1) | ProtoUDP (2) = 3, which is ProtoBoth, so a value built with | gives the same int
        /// as the named member. No member is 0, so default(Protocols) has no name.
        /// </summary>
        public enum Protocols
        {
            ProtoTCP = 1,    // only TCP
            ProtoUDP = 2,    // only UDP
            ProtoBoth = 3    // both TCP and UDP
        }

        /// <summary>
        /// Names for the int returned by GetConnectionType. A zero result maps to
        /// ConnectionUnspecified, and a cast of any value above 3 gives an unnamed value.
        /// </summary>
        public enum ConnectionTypes
        {
            ConnectionUnspecified = 0,
            ConnectionTCPDirect = 1,
            ConnectionUDPDirect = 2,
            ConnectionTCPRelayed = 3
        }

        /// <summary>
        /// Used with Forward_SetForwardType and with the forwardtype argument of ForwardOpenEvent.
        /// Unlike Protocols these run 0 to 5 in sequence rather than as flags, so combining them
        /// with | produces meaningless values. default(ForwardTypes) is TCPLocalListen.
        /// </summary>
        public enum ForwardTypes
        {
            TCPLocalListen = 0,     // listen on local port, forward as TCP to peer
            TCPRemoteListen = 1,    // listen on remote port, forward as TCP from peer
            UDPLocalListen = 2,     // listen on local port, forward as UDP to peer
            UDPRemoteListen = 3,    // listen on remote port, forward as UDP from peer
            TCPSocksProxy = 4,      // connect to peer as Socks proxy, forward local requests
            TCPHttpProxy = 5        // connect to peer as Http proxy, forward local requests
        }

        // Standard procedures

        // Object Handling

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Create", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Create();

        /// <summary>
        /// Takes the handle from Create. The caller's IntPtr keeps its old value afterwards, so it
        /// must be cleared by the caller and not passed to any other import.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Destroy", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Destroy(IntPtr Handle);

        // Properties

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetLicenseKey", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLicenseKey(IntPtr Handle, String Value);

        /// <summary>
        /// Port values cross as plain 32-bit ints. Nothing on the managed side limits them to 0 to
        /// 65535, so any range check can only come from the library.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetUDPPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetUDPPort(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetUDPPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetUDPPort(IntPtr Handle, int Value);

        /// <summary>
        /// Same by-value int pattern as the UDP pair, applied to the TCP port.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetTCPPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTCPPort(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetTCPPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTCPPort(IntPtr Handle, int Value);

        /// <summary>
        /// The mediator port pairs with the address set through SetMediatorAddress; both are plain
        /// values with no managed validation.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetMediatorPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetMediatorPort(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetMediatorPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMediatorPort(IntPtr Handle, int Value);

        /// <summary>
        /// String getters write a null-terminated ANSI result into the caller's StringBuilder. The
        /// native side receives only a pointer, not a length, so the builder must be created with
        /// enough Capacity beforehand, for example new StringBuilder(256). The marshaler copies the
        /// text back when the call returns.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetVersion", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetVersion(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        /// <summary>
        /// The getter fills a StringBuilder, while SetMyName below takes a String. CharSet.Ansi
        /// converts that String to a temporary null-terminated ANSI copy that lasts only for the
        /// duration of the call.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetMyName", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetMyName(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetMyName", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMyName(IntPtr Handle, String Value);

        /// <summary>
        /// Same buffer rule as GetVersion; the StringBuilder capacity must cover the longest peer
        /// name expected.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetPeerName", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetPeerName(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetPeerName", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetPeerName(IntPtr Handle, String Value);

        /// <summary>
        /// Same buffer and ANSI conversion rules as the name pair above.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetMediatorAddress", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetMediatorAddress(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetMediatorAddress", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMediatorAddress(IntPtr Handle, String Value);

        /// <summary>
        /// Same StringBuilder-in, String-out pattern for the relay license value.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetRelayLicense", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetRelayLicense(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetRelayLicense", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetRelayLicense(IntPtr Handle, String Value);

        /// <summary>
        /// An Object with no MarshalAs attribute is marshaled by default as a COM VARIANT. A tag
        /// stored with SetTag therefore comes back through VARIANT conversion, not necessarily as
        /// the same managed reference.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetTag", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern Object GetTag(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetTag", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTag(IntPtr Handle, Object Value);

        /// <summary>
        /// Returns the raw int. Cast it to States for comparisons, or pass it to StateText to get
        /// text.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetState", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetState(IntPtr Handle);

        /// <summary>
        /// Cast the result to ConnectionTypes; 0 is ConnectionUnspecified.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetConnectionType", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetConnectionType(IntPtr Handle);

        /// <summary>
        /// The retry, delay and timeout settings from here to SetConnectionTimeout are all plain
        /// ints, passed by value with no managed-side checks for zero or negative values.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetMediatorRetryDelay", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetMediatorRetryDelay(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetMediatorRetryDelay", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMediatorRetryDelay(IntPtr Handle, int Value);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetMediatorRetryCount", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetMediatorRetryCount(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetMediatorRetryCount", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMediatorRetryCount(IntPtr Handle, int Value);

        /// <summary>
        /// The linking retry pair mirrors the mediator retry pair above, one delay and one count.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetLinkingRetryDelay", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetLinkingRetryDelay(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetLinkingRetryDelay", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLinkingRetryDelay(IntPtr Handle, int Value);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetLinkingRetryCount", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetLinkingRetryCount(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetLinkingRetryCount", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLinkingRetryCount(IntPtr Handle, int Value);

        /// <summary>
        /// A separate delay value from LinkingRetryDelay, with the same int-by-value marshaling.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetLinkingRelayDelay", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetLinkingRelayDelay(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetLinkingRelayDelay", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLinkingRelayDelay(IntPtr Handle, int Value);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetConnectionTimeout", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetConnectionTimeout(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetConnectionTimeout", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetConnectionTimeout(IntPtr Handle, int Value);

        /// <summary>
        /// IP and MAC are returned as text in caller-sized StringBuilder buffers, not as IPAddress
        /// or byte arrays.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetPeerAdapterIP", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetPeerAdapterIP(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetPeerAdapterMAC", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetPeerAdapterMAC(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        /// <summary>
        /// Unlike the other setters, this one returns an int, so it follows the error-number rule
        /// at the top. A non-zero result can be passed to ErrorText.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetVPNadapter", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetVPNadapter(IntPtr Handle, String Value);

        // Methods and Functions

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Start", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Start(IntPtr Handle, int protocol);

        /// <summary>
        /// Returns void, so there is no error number here; StoppedEvent is the import whose
        /// signature carries an errorno for stopping.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Stop", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Stop(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Disconnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Disconnect(IntPtr Handle);

        /// <summary>
        /// The int result reports only whether the request was issued. SearchDoneEvent later
        /// delivers peerName, peerXML, customData and an errorno, and Link below takes a peerXML
        /// string.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Search", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Search(IntPtr Handle, String customdata);

        /// <summary>
        /// LinkDoneEvent reports the outcome of this call with an address, a port and an errorno.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Link", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Link(IntPtr Handle, String peerXML);

        /// <summary>
        /// PingEvent takes only the handle, so a handler cannot tell replies to separate Ping calls
        /// apart from its arguments alone.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Ping", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Ping(IntPtr Handle);

        /// <summary>
        /// encryption is the int form of an Encryptions member. The call returns void, so a
        /// rejected password cannot be detected from this call's result.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SetPassword", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetPassword(IntPtr Handle, int encryption, String password);

        /// <summary>
        /// bool is marshaled by default as a 4-byte Win32 BOOL, so reliable arrives as 1 or 0.
        /// chanid is the same int channel id that appears in TextReceivedEvent, the file events and
        /// Bandwidth.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SendText", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendText(IntPtr Handle, int chanid, string text, bool reliable);

        /// <summary>
        /// data is a string, so CharSet.Ansi converts it to a null-terminated ANSI copy. len is
        /// passed separately and is not derived from the string on the managed side.
        /// DataReceivedEvent mirrors this shape with a string and an int length.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SendData", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendData(IntPtr Handle, int chanid, string data, int len, bool reliable);

        /// <summary>
        /// doresume is marshaled as a BOOL. FileProgressEvent and FileDoneEvent carry the same
        /// chanid, which ties their callbacks to this transfer's channel.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_SendFile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendFile(IntPtr Handle, int chanid, String localfilename, String remotefilename, bool doresume);

        /// <summary>
        /// size is a C# long, which is 64 bits, so values above int.MaxValue (2,147,483,647) fit
        /// without overflow.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_TestBandwidth", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int TestBandwidth(IntPtr Handle, int chanid, long size);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_PrintStats", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PrintStats(IntPtr Handle);

        /// <summary>
        /// Returns the forward handle for index, which is used as ForwardHandle in every Forward_
        /// import. StartForward and StopForward take the index itself, not this handle.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_GetForward", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetForward(IntPtr Handle, int index);

        /// <summary>
        /// Both of these return error numbers and identify the forward by the same int index that
        /// GetForward uses.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_StartForward", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartForward(IntPtr Handle, int index);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_StopForward", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopForward(IntPtr Handle, int index);

        /// <summary>
        /// BandwidthReset and Bandwidth are keyed by chanid. Bandwidth returns a 32-bit float.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_BandwidthReset", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void BandwidthReset(IntPtr Handle, int chanid);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_Bandwidth", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern float Bandwidth(IntPtr Handle, int chanid);

        /// <summary>
        /// state is the int form of a States member. The buffer follows the same preallocated
        /// StringBuilder rule as the other getters.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_StateText", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StateText(IntPtr Handle, int state, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        /// <summary>
        /// Converts any non-zero error number, whether returned above or delivered in a callback's
        /// errorno, into text. For example, r = Start(h, (int)Protocols.ProtoBoth); if r is not 0,
        /// call ErrorText(h, r, sb) with a StringBuilder created with enough capacity.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_ErrorText", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ErrorText(IntPtr Handle, int errorno, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        // Properties

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_GetForwardType", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Forward_GetForwardType(IntPtr ForwardHandle);

        /// <summary>
        /// Int32 is the same type as int; pass (int)ForwardTypes.TCPSocksProxy, which is 4, to
        /// select that member.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_SetForwardType", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_SetForwardType(IntPtr ForwardHandle, Int32 value);

        /// <summary>
        /// The local address is read into a StringBuilder and written as an ANSI String, matching
        /// the top-level string properties.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_GetLocalAddress", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_GetLocalAddress(IntPtr ForwardHandle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_SetLocalAddress", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_SetLocalAddress(IntPtr ForwardHandle, String value);

        /// <summary>
        /// The local and remote port pairs are plain ints with no range check, as with the session
        /// ports.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_GetLocalPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Forward_GetLocalPort(IntPtr ForwardHandle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_SetLocalPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_SetLocalPort(IntPtr ForwardHandle, int value);

        /// <summary>
        /// Same buffer rule for the remote address.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_GetRemoteAddress", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_GetRemoteAddress(IntPtr ForwardHandle, [MarshalAs(UnmanagedType.LPStr)]StringBuilder buffer);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_SetRemoteAddress", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_SetRemoteAddress(IntPtr ForwardHandle, String value);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_GetRemotePort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Forward_GetRemotePort(IntPtr ForwardHandle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_SetRemotePort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_SetRemotePort(IntPtr ForwardHandle, int value);

        /// <summary>
        /// Boolean uses the default 4-byte BOOL marshaling, so any non-zero native value becomes
        /// true.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_IsOpen", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean Forward_IsOpen(IntPtr ForwardHandle);

        // Methods and Functions

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_DisconnectUser", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_DisconnectUser(IntPtr ForwardHandle, IntPtr UserHandle);

        /// <summary>
        /// Takes only the user handle, whereas Forward_DisconnectUser above also takes the forward
        /// handle. Both user handles come from UserConnectedEvent or UserDisconnectedEvent.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForwardUser_Disconnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ForwardUser_Disconnect(IntPtr UserHandle);

        /// <summary>
        /// The user tag uses the same default VARIANT marshaling as the session tag.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForwardUser_GetTag", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern Object ForwardUser_GetTag(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForwardUser_SetTag", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ForwardUser_SetTag(IntPtr Handle, Object Value);

        /// <summary>
        /// The forward-level tag works like the session and user tags, keyed by ForwardHandle.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_GetTag", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern Object Forward_GetTag(IntPtr Handle);

        [DllImport(ZALVOZA_DLL, EntryPoint = "P2PForward_SetTag", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Forward_SetTag(IntPtr Handle, Object Value);

        // Events

        // StateChangeEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StateChangeEvent(IntPtr Handle, int state);

        /// <summary>
        /// The delegate is turned into a native function pointer. The marshaler does not keep the
        /// delegate alive once this call returns, so the caller must hold it, for example in a
        /// field, for as long as the library may call it; otherwise the garbage collector can
        /// reclaim it. The same rule applies to every Register import below.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterStateChangeEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterStateChangeEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]StateChangeEvent func);

        // NewUPNPMappingEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void NewUPNPMappingEvent(IntPtr Handle, string ExtAddress, string IntAddress, int TCPPort, int UDPPort);

        /// <summary>
        /// The string arguments are copied from native ANSI text into new managed strings before
        /// the handler runs. TCPPort and UDPPort arrive as ints.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterNewUPNPMappingEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterNewUPNPMappingEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]NewUPNPMappingEvent func);

        // SearchStartEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SearchStartEvent(IntPtr Handle, int binds);

        /// <summary>
        /// binds arrives as a plain int count argument.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterSearchStartEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterSearchStartEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]SearchStartEvent func);

        // SearchDoneEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SearchDoneEvent(IntPtr Handle, String peerName, String peerXML, String customData, int errorno);

        /// <summary>
        /// errorno follows the rule that 0 means no error. peerXML is a string of the same type
        /// that Link accepts.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterSearchDoneEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterSearchDoneEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]SearchDoneEvent func);

        // LinkDoneEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LinkDoneEvent(IntPtr Handle, string address, int port, int errorno);

        /// <summary>
        /// errorno can be passed to ErrorText; address and port are copied into managed values
        /// before the handler runs.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterLinkDoneEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterLinkDoneEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]LinkDoneEvent func);

        // StoppedEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StoppedEvent(IntPtr Handle, int errorno);

        /// <summary>
        /// This callback carries only an errorno, with no state value.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterStoppedEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterStoppedEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]StoppedEvent func);

        // TextReceivedEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TextReceivedEvent(IntPtr Handle, int chanid, string text);

        /// <summary>
        /// text is converted from native ANSI text, so characters outside the current code page do
        /// not arrive as their original characters.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterTextReceivedEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterTextReceivedEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]TextReceivedEvent func);

        // DataReceivedEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DataReceivedEvent(IntPtr Handle, int chanid, string data, int len);

        /// <summary>
        /// data arrives as a string built from a null-terminated ANSI buffer, while len is a
        /// separate int reporting the native length.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterDataReceivedEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterDataReceivedEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]DataReceivedEvent func);

        // FileSendEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate Boolean FileSendEvent(IntPtr Handle, int chanid, String filename, long size);

        /// <summary>
        /// The Boolean return is marshaled as a 4-byte BOOL, so true becomes 1 and false becomes 0
        /// when the handler's answer goes back to the library.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterFileSendEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterFileSendEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]FileSendEvent func);

        // FileReceiveEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate Boolean FileReceiveEvent(IntPtr Handle, int chanid, String filename, long size);

        /// <summary>
        /// Same Boolean answer as FileSendEvent. size is 64 bits, so files larger than 2 GB are
        /// reported correctly.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterFileReceiveEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterFileReceiveEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]FileReceiveEvent func);

        // FileProgressEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FileProgressEvent(IntPtr Handle, int chanid, long position, long size);

        /// <summary>
        /// position and size are longs. A percentage is position * 100 / size: for example, 512 *
        /// 100 / 2048 = 25. Check size for 0 before dividing.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterFileProgressEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterFileProgressEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]FileProgressEvent func);

        // FileDoneEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FileDoneEvent(IntPtr Handle, int chanid, int errorno);

        /// <summary>
        /// An errorno of 0 means the transfer on chanid ended without error; any other value goes
        /// to ErrorText.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterFileDoneEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterFileDoneEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]FileDoneEvent func);

        // ForwardOpenEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate Boolean ForwardOpenEvent(IntPtr Handle, int forwardid, int forwardtype,
					string localaddress, int localport, string remoteaddress, int remoteport);

        /// <summary>
        /// forwardtype is the int form of a ForwardTypes member. The Boolean return goes back to
        /// the library as a BOOL, as in the file callbacks.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterForwardOpenEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterForwardOpenEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]ForwardOpenEvent func);

        // ForwardCloseEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ForwardCloseEvent(IntPtr Handle, int forwardid, int errorno);

        /// <summary>
        /// forwardid is an int id here, not a ForwardHandle.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterForwardCloseEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterForwardCloseEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]ForwardCloseEvent func);

        // UserConnectedEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate Boolean UserConnectedEvent(IntPtr Handle, int forwardid, int chanid, IntPtr userhandle);

        /// <summary>
        /// userhandle is the IntPtr used later with ForwardUser_Disconnect, Forward_DisconnectUser
        /// and the ForwardUser tag calls. The Boolean return is marshaled as a BOOL.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterUserConnectedEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterUserConnectedEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]UserConnectedEvent func);

        // UserDisconnectedEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void UserDisconnectedEvent(IntPtr Handle, int forwardid, int chanid, IntPtr userhandle, int errorno);

        /// <summary>
        /// Delivers the same userhandle value seen in UserConnectedEvent, together with an errorno.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterUserDisconnectedEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterUserDisconnectedEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]UserDisconnectedEvent func);

        // PingEvent

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PingEvent(IntPtr Handle);

        /// <summary>
        /// The callback has only the handle argument, matching Ping, which takes only the handle.
        /// </summary>
        [DllImport(ZALVOZA_DLL, EntryPoint = "P2P_RegisterPingEvent", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterPingEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)]PingEvent func);
    }

}
