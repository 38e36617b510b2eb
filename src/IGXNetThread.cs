/*
 * Declares a COM interface that is imported by its GUID and called through its IUnknown vtable, so
 * every member runs in the COM object rather than in managed code. Strings cross the boundary as
 * BSTRs and Data crosses as a VARIANT.
 */
namespace BririLix
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[Guid("53A1D27F-A027-11D4-8ECE-00A024AB1498")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FHidden)]
	[ComImport]
	public interface IGXNetThread
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Received([In] [MarshalAs(UnmanagedType.Struct)] ref object Data, bool bPacket, [MarshalAs(UnmanagedType.BStr)] string SenderInfo);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		void OnError([In] [MarshalAs(UnmanagedType.BStr)] string ErrorInfo);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		void OnClientConnected([In] int ID, [In] [MarshalAs(UnmanagedType.BStr)] string Address, [In] int Port);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		void OnClientDisconnected([In] int ID, [In] [MarshalAs(UnmanagedType.BStr)] string Address, [In] int Port);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		bool OnAcceptClient([In] int ID, [In] [MarshalAs(UnmanagedType.BStr)] string Address, [In] int Port);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		void OnMediaStateChange([In] GX_MEDIA_STATE_CHANGE State, [In, Out] ref bool bSucceeded);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Close();

		/// <summary>
		/// DispId(8) fixes the dispatch ID used by late-bound callers, and because only a getter is
		/// declared the property is read-only.
		/// </summary>
		[DispId(8)]
		bool AcceptAllClients { [MethodImpl(MethodImplOptions.InternalCall)] get; }
	}
}
