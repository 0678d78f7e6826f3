/*
 * Declares the managed entry points into the native zalvoZa library's VPN functions as static
 * P/Invoke methods, along with the delegate types the library calls back through. Create returns
 * an opaque handle that every other imported function takes as its first argument, and Destroy
 * ends its use. Text comes back by filling a caller-supplied StringBuilder, and .NET strings go in
 * converted to ANSI. Callbacks are attached to a handle through the Register functions.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace zalvoZa
{
	/// <summary>
	/// Every member is static and the class holds no fields, so the caller must keep the handle
	/// from Create and pass it to each call.
	/// </summary>
	class VPN
	{
		#region DLL functions
		/// <summary>
		/// The returned pointer is opaque to managed code. Keep it unchanged until it is handed to
		/// Destroy.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_Create", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern IntPtr Create();

		/// <summary>
		/// Pairs with Create: each handle should reach Destroy once, and it should not be passed to
		/// the other functions after that.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_Destroy", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void Destroy(IntPtr Handle);

		/// <summary>
		/// The string is passed as a null-terminated ANSI copy, so characters outside the current
		/// code page do not survive the conversion.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_SetLicenseKey", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void SetLicenseKey(IntPtr Handle, string Value);

		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_GetMediatorPort", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int GetMediatorPort(IntPtr Handle);

		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_SetMediatorPort", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void SetMediatorPort(IntPtr Handle, int Value);

		/// <summary>
		/// The marshaller hands native code a buffer of the builder's Capacity and copies the text
		/// back up to the first null. No length is passed, so create the builder with enough room
		/// beforehand, for example new StringBuilder(256).
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_GetVersion", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void GetVersion(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer);

		/// <summary>
		/// The same buffer rule as GetVersion applies: the builder's capacity must already fit the
		/// longest name.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_GetMyName", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void GetMyName(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer);

		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_SetMyName", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void SetMyName(IntPtr Handle, string Value);

		/// <summary>
		/// The same preallocated-buffer rule as GetVersion applies here.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_GetMediatorAddress", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void GetMediatorAddress(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer);

		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_SetMediatorAddress", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void SetMediatorAddress(IntPtr Handle, string Value);

		/// <summary>
		/// The same preallocated-buffer rule as GetVersion applies here.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_GetRelayLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void GetRelayLicense(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer);

		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_SetRelayLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void SetRelayLicense(IntPtr Handle, string Value);

		/// <summary>
		/// An Object return value is marshalled as a COM VARIANT by default, so only values
		/// convertible to and from VARIANT can round-trip.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_GetTag", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern Object GetTag(IntPtr Handle);

		/// <summary>
		/// The Object parameter is marshalled as a VARIANT by default.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_SetTag", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void SetTag(IntPtr Handle, Object Value);

		/// <summary>
		/// The state comes back as a bare int. Pass it to StateText to get readable text.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_GetState", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int GetState(IntPtr Handle);

		/// <summary>
		/// Writes text for the given state number into buffer, which needs preallocated capacity.
		/// The number can come from GetState or from a StateChangeEvent.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_StateText", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void StateText(IntPtr Handle, int state, [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer);

		/// <summary>
		/// Writes text for the given error number into buffer, under the same capacity rule as the
		/// other text getters.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_ErrorText", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern void ErrorText(IntPtr Handle, int errorno, [MarshalAs(UnmanagedType.LPStr)] StringBuilder buffer);

		/// <summary>
		/// The protocol value is passed through as a plain int, and the int result is returned
		/// unchanged.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_Start", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int Start(IntPtr Handle, int protocol);

		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_Stop", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int Stop(IntPtr Handle);

		/// <summary>
		/// Both strings go as ANSI copies, and forever is marshalled as a 4-byte Win32 BOOL.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_Search", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int Search(IntPtr Handle, string peerNames, string password, Boolean forever);

		/// <summary>
		/// The index is passed through unchecked as a plain int.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_SetAdapter", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int SetAdapter(IntPtr Handle, int adapterIndex);

		/// <summary>
		/// The delegate becomes a native function pointer that stays valid only while the delegate
		/// object is alive. Keep a reference in a field for as long as the library may call it.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_RegisterStateChangeEvent", CallingConvention = CallingConvention.Cdecl)]
		public static extern void RegisterStateChangeEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)] StateChangeEvent func);

		/// <summary>
		/// The same lifetime rule applies: the PeerConnectingEvent delegate must stay referenced
		/// while registered.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_RegisterPeerConnectingEvent", CallingConvention = CallingConvention.Cdecl)]
		public static extern void RegisterPeerConnectingEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)] PeerConnectingEvent func);

		/// <summary>
		/// The same lifetime rule applies to the PeerConnectedEvent delegate.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_RegisterPeerConnectedEvent", CallingConvention = CallingConvention.Cdecl)]
		public static extern void RegisterPeerConnectedEvent(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)] PeerConnectedEvent func);

		/// <summary>
		/// The managed name lacks the Event suffix, but EntryPoint decides which export is bound.
		/// The same delegate-lifetime rule applies.
		/// </summary>
		[DllImport("..\\..\\..\\..\\bin\\Windows_x64_dll\\zalvoZa.DLL", EntryPoint = "VPN_RegisterPeerDisconnectedEvent", CallingConvention = CallingConvention.Cdecl)]
		public static extern void RegisterPeerDisconnected(IntPtr Handle, [MarshalAs(UnmanagedType.FunctionPtr)] PeerDisconnectedEvent func);
		#endregion

		#region Callbacks
		/* event types */
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void StateChangeEvent(IntPtr Handle, int state);

		/// <summary>
		/// Return true to accept the connecting peer, false to refuse it. The bool return value is
		/// marshalled as a 4-byte BOOL. Both strings are marshalled as ANSI by default.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool PeerConnectingEvent(IntPtr Handle, IntPtr p2pHandle, String peerName, String peerAddrs);

		/// <summary>
		/// The peer's address arrives as an ANSI string and its port as a plain int.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void PeerConnectedEvent(IntPtr Handle, IntPtr p2pHandle, String address, int port);

		/// <summary>
		/// ErrorNo is an int that can be passed to ErrorText for a readable message.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void PeerDisconnectedEvent(IntPtr Handle, IntPtr p2pHandle, int ErrorNo);
		#endregion
	}
}
