/*
 * Declares managed views of two COM component families, a media channel and a network channel,
 * plus the small enums passed through them. Each family has a base interface and an extended one.
 * Calls made through these interfaces go to runtime-generated stubs that forward them to the
 * native object. Those stubs turn `string` into a BSTR, `object` marked Struct into a VARIANT, and
 * `object` marked IUnknown into an interface pointer. Each extended interface repeats its base
 * members first, in the same order, so that its own members land in the native vtable slots that
 * follow them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BririLix
{
    /// <summary>
    /// Because the interface carries ComImport and a Guid, a cast of a COM object to it performs a
    /// QueryInterface for that IID. With no InterfaceType attribute it is treated as dual, so calls
    /// are bound to vtable slots in declaration order. Reordering, inserting or removing a member
    /// shifts every later slot and makes calls land on the wrong native function.
    /// </summary>
    [ComImport]
    [Guid("5E11FE90-C430-11D4-8EFB-00A024AB1498")]
    [TypeLibType((short)0x1050)]
    public interface IGXMedia
    {
        /// <summary>
        /// InternalCall means there is no managed body: the runtime supplies the forwarding stub.
        /// The DispId is only used when the object is called late-bound through IDispatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        [TypeLibFunc((short)0x40)]
        void Close();

        /// <summary>
        /// Target is passed as a raw IUnknown pointer rather than a VARIANT, so any COM object, or
        /// a managed object exposed through a COM wrapper, can be handed over. What the component
        /// accepts is decided on the native side.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        [TypeLibFunc((short)0x40)]
        void Copy([In, MarshalAs(UnmanagedType.IUnknown)] object Target);

        /// <summary>
        /// The property is get-only, so it occupies a single vtable slot. The DispId is repeated on
        /// the accessor so late-bound and early-bound calls agree.
        /// </summary>
        [DispId(3)]
        bool IsOpen
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            [TypeLibFunc((short)0x440)]
            get;
        }

        /// <summary>
        /// RegPath crosses as a BSTR. The bool uses the default COM-interface marshaling, which is
        /// a VARIANT_BOOL, where true becomes -1.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void LoadSettings([In, MarshalAs(UnmanagedType.BStr)] string RegPath, [In] bool LocalMachine);

        [DispId(5)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(5)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        void OpenMedia();

        /// <summary>
        /// The native VARIANT_BOOL result is converted back to a managed bool.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        bool Properties([In, ComAliasName("BririLix.LONG_PTR")] int ParentWindow);

        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SaveSettings([In, MarshalAs(UnmanagedType.BStr)] string bstrRegPath, [In] bool bLocalMachine);

        /// <summary>
        /// Data is a VARIANT marshaled in and then back out. After the call it may hold a different
        /// value, or even a different type, written by the component.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(9)]
        void Send([In, MarshalAs(UnmanagedType.Struct), Out] ref object Data, [In, MarshalAs(UnmanagedType.BStr)] string Receiver);

        [DispId(10)]
        string MediaTypeAsString
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(10)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Value crosses as an IUnknown pointer, so the comparison happens inside the component
        /// rather than through managed Object.Equals.
        /// </summary>
        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool Equals([In, MarshalAs(UnmanagedType.IUnknown)] object Value);
    }

    /// <summary>
    /// All eleven IGXMedia members are redeclared with `new`, in identical order and with identical
    /// DispIds. A ComImport interface's vtable is built only from its own declared members, so
    /// without this block GetSettings and everything after it would occupy the base interface's
    /// slots.
    /// </summary>
    [ComImport]
    [Guid("63D204E2-0626-46FA-9DDD-3FED5CA41F14")]
    [TypeLibType((short)0x1050)]
    public interface IGXMedia2 : IGXMedia
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        [TypeLibFunc((short)0x40)]
        new void Close();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        [TypeLibFunc((short)0x40)]
        new void Copy([In, MarshalAs(UnmanagedType.IUnknown)] object Target);

        [DispId(3)]
        new bool IsOpen
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            [TypeLibFunc((short)0x440)]
            get;
        }

        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new void LoadSettings([In, MarshalAs(UnmanagedType.BStr)] string RegPath, [In] bool LocalMachine);

        [DispId(5)]
        new string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(5)]
            get;
        }

        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new void OpenMedia();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        new bool Properties([In, ComAliasName("BririLix.LONG_PTR")] int ParentWindow);

        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new void SaveSettings([In, MarshalAs(UnmanagedType.BStr)] string bstrRegPath, [In] bool bLocalMachine);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(9)]
        new void Send([In, MarshalAs(UnmanagedType.Struct), Out] ref object Data, [In, MarshalAs(UnmanagedType.BStr)] string Receiver);

        [DispId(10)]
        new string MediaTypeAsString
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(10)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new bool Equals([In, MarshalAs(UnmanagedType.IUnknown)] object Value);

        /// <summary>
        /// The whole configuration travels as one BSTR string. SetSettings takes the same string
        /// type, so output from GetSettings can be fed straight back.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(12)]
        string GetSettings();

        [DispId(13)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetSettings([In, MarshalAs(UnmanagedType.BStr)] string XMLData);

        /// <summary>
        /// A get/set property takes two consecutive slots, the getter first, so swapping the
        /// accessors' order would change the layout.
        /// </summary>
        [DispId(16)]
        int LocaleIdentifier
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(16)]
            [TypeLibFunc((short)0x440)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            [DispId(16)]
            [TypeLibFunc((short)0x440)]
            set;
        }

        /// <summary>
        /// The VARIANT result arrives as a plain `object`. Callers must check its runtime type
        /// before casting.
        /// </summary>
        [DispId(17)]
        [TypeLibFunc((short)0x40)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object GetAvailableLocaleIdentifiers();

        /// <summary>
        /// SendData is interpreted according to DataType, and the reply is converted according to
        /// ReplyDataType. The reply comes back through an out VARIANT, which is assigned even when
        /// the call returns false. ReplyTerminator and Receiver are VARIANTs, so null, a string or
        /// another value can be passed.
        /// </summary>
        [DispId(18)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool SendSync([In, MarshalAs(UnmanagedType.Struct)] object SendData, [In] GX_VARTYPE DataType, [In, MarshalAs(UnmanagedType.Struct)] object Receiver, [In, MarshalAs(UnmanagedType.Struct)] object ReplyTerminator, [In] int ReplyByteCnt, [In] int WaitTime, [In] bool CopyAllData, [In] GX_VARTYPE ReplyDataType, [MarshalAs(UnmanagedType.Struct), Out] out object ReplyData);

        /// <summary>
        /// A read-only counterpart to the reply returned by SendSync and GetReplyData.
        /// </summary>
        [DispId(19)]
        int ReplyDataSize
        {
            [TypeLibFunc((short)0x440)]
            [DispId(19)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// ReplyDataType selects the managed type of the VARIANT returned. For example, GX_VT_STR
        /// is passed as 1.
        /// </summary>
        [DispId(20)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetReplyData([In] GX_VARTYPE ReplyDataType);

        /// <summary>
        /// Takes the same reply parameters as SendSync minus the send side. Data is passed by
        /// reference, so the component can append to it or replace it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(21)]
        bool WaitMoreReplyData([In, MarshalAs(UnmanagedType.Struct)] object ReplyTerminator, [In] int ReplyByteCnt, [In] int WaitTime, [In] bool CopyAllData, [In] GX_VARTYPE ReplyDataType, [In, MarshalAs(UnmanagedType.Struct), Out] ref object Data);

        /// <summary>
        /// Unlike most of the state here, this flag is writable, so a caller can set it as well as
        /// read it.
        /// </summary>
        [DispId(22)]
        bool SendSyncComplete
        {
            [DispId(22)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(22)]
            [param: In]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Declared as a 64-bit unsigned value. The same holds for BytesReceived below.
        /// </summary>
        [DispId(23)]
        ulong BytesSent
        {
            [DispId(23)]
            [TypeLibFunc((short)0x440)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(24)]
        ulong BytesReceived
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [TypeLibFunc((short)0x440)]
            [DispId(24)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(25)]
        void ResetByteCounters();

        /// <summary>
        /// The result is returned as an untyped VARIANT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(28)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object Validate();

        /// <summary>
        /// The Parent handle and the returned value are both declared as int.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809368)]
        [return: ComAliasName("BririLix.LONG_PTR")]
        int GetInfoWindow([In, ComAliasName("BririLix.LONG_PTR")] int Parent, [In] int Interval);

        [DispId(35)]
        int VisibleControls
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(35)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            [DispId(35)]
            set;
        }
    }

    /// <summary>
    /// The same layout rules as IGXMedia apply. DispId -552 is the standard OLE about-box dispatch
    /// id, used by hosts that invoke it late-bound.
    /// </summary>
    [ComImport]
    [Guid("B6E79B90-7F10-11D4-B2B8-00A024AB1498")]
    [TypeLibType((short)0x1040)]
    public interface IGXNet
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-552)]
        void AboutBox();

        /// <summary>
        /// The optional parameters' defaults are compiled into each call site, so Send(x) actually
        /// passes GX_VT_NONE plus the declared Receiver default. Data is passed by value here, so
        /// unlike IGXMedia.Send nothing is returned through it.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Send([In, MarshalAs(UnmanagedType.Struct)] object Data, [In] GX_VARTYPE DataType = GX_VARTYPE.GX_VT_NONE, [In, MarshalAs(UnmanagedType.BStr)] string Receiver = "");

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void Connect();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        void Close();

        [DispId(4)]
        bool IsOpen
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(4)]
            [TypeLibFunc((short)0x440)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        void StartServer();

        /// <summary>
        /// The setter's `[param: In]` marks the incoming value as copied in only.
        /// </summary>
        [DispId(6)]
        int ServerPort
        {
            [TypeLibFunc((short)4)]
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [param: In]
            [TypeLibFunc((short)4)]
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// The enum crosses as its underlying int: GX_NW_TCPIP is 0 and GX_NW_UDP is 1.
        /// </summary>
        [DispId(7)]
        GX_NW_TYPE Protocol
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [TypeLibFunc((short)4)]
            [DispId(7)]
            get;
            [param: In]
            [TypeLibFunc((short)4)]
            [DispId(7)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// The setter's parameter is explicitly marshaled as a BSTR to match the getter's return.
        /// </summary>
        [DispId(8)]
        string HostName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [TypeLibFunc((short)4)]
            [DispId(8)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [TypeLibFunc((short)4)]
            [DispId(8)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(9)]
        int HostPort
        {
            [DispId(9)]
            [TypeLibFunc((short)4)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [param: In]
            [TypeLibFunc((short)4)]
            [DispId(9)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Callers that omit ParentWindow pass 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743822)]
        bool Properties([In, ComAliasName("BririLix.LONG_PTR")] int ParentWindow = 0);

        [DispId(11)]
        bool Server
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(11)]
            [TypeLibFunc((short)4)]
            get;
            [TypeLibFunc((short)4)]
            [param: In]
            [DispId(11)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }
    }

    /// <summary>
    /// Every IGXNet member is repeated first, in the same order and with the same DispIds, so the
    /// vtable slots of SendSync and the members after it follow the base layout exactly.
    /// </summary>
    [ComImport]
    [Guid("09B28CC5-E22B-4821-870A-5BED05FB253E")]
    [TypeLibType((short)0x1040)]
    public interface IGXNet2 : IGXNet
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-552)]
        new void AboutBox();

        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new void Send([In, MarshalAs(UnmanagedType.Struct)] object Data, [In] GX_VARTYPE DataType = GX_VARTYPE.GX_VT_NONE, [In, MarshalAs(UnmanagedType.BStr)] string Receiver = "");

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new void Connect();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        new void Close();

        [DispId(4)]
        new bool IsOpen
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(4)]
            [TypeLibFunc((short)0x440)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        new void StartServer();

        [DispId(6)]
        new int ServerPort
        {
            [TypeLibFunc((short)4)]
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [param: In]
            [TypeLibFunc((short)4)]
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(7)]
        new GX_NW_TYPE Protocol
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [TypeLibFunc((short)4)]
            [DispId(7)]
            get;
            [param: In]
            [TypeLibFunc((short)4)]
            [DispId(7)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(8)]
        new string HostName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [TypeLibFunc((short)4)]
            [DispId(8)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [TypeLibFunc((short)4)]
            [DispId(8)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(9)]
        new int HostPort
        {
            [DispId(9)]
            [TypeLibFunc((short)4)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [param: In]
            [TypeLibFunc((short)4)]
            [DispId(9)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743822)]
        new bool Properties([In, ComAliasName("BririLix.LONG_PTR")] int ParentWindow = 0);

        [DispId(11)]
        new bool Server
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(11)]
            [TypeLibFunc((short)4)]
            get;
            [TypeLibFunc((short)4)]
            [param: In]
            [DispId(11)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Same shape as IGXMedia2.SendSync, but with a different DispId. Late-bound callers must
        /// use the id of the interface they hold.
        /// </summary>
        [DispId(1610809344)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool SendSync([In, MarshalAs(UnmanagedType.Struct)] object SendData, [In] GX_VARTYPE DataType, [In, MarshalAs(UnmanagedType.Struct)] object Receiver, [In, MarshalAs(UnmanagedType.Struct)] object ReplyTerminator, [In] int ReplyByteCnt, [In] int WaitTime, [In] bool CopyAllData, [In] GX_VARTYPE ReplyDataType, [MarshalAs(UnmanagedType.Struct), Out] out object ReplyData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809346)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetReplyData([In] GX_VARTYPE ReplyDataType);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809347)]
        bool WaitMoreReplyData([In, MarshalAs(UnmanagedType.Struct)] object ReplyTerminator, [In] int ReplyByteCnt, [In] int WaitTime, [In] bool CopyAllData, [In] GX_VARTYPE ReplyDataType, [In, MarshalAs(UnmanagedType.Struct), Out] ref object Data);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809352)]
        void ResetByteCounters();

        [DispId(14)]
        [TypeLibFunc((short)0x40)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetAvailableLocaleIdentifiers();

        /// <summary>
        /// A client is identified by all three values together. Which ones the component actually
        /// consults is not visible here.
        /// </summary>
        [DispId(1610809361)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DisconnectClient([In] int ID, [In, MarshalAs(UnmanagedType.BStr)] string Address, [In] int Port);

        [DispId(19)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetSettings();

        [DispId(20)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetSettings([In, MarshalAs(UnmanagedType.BStr)] string XMLData);

        /// <summary>
        /// The list of clients is returned as an untyped VARIANT.
        /// </summary>
        [DispId(21)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetActiveClients();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(22)]
        bool Equals([In, MarshalAs(UnmanagedType.IUnknown)] object Value);

        /// <summary>
        /// This signature differs from Object.GetHashCode because the value comes back through an
        /// out parameter. It therefore overloads the Object method rather than replacing it.
        /// </summary>
        [DispId(23)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetHashCode(out int pVal);
    }
}

namespace BririLix
{
    /// <summary>
    /// The values are implicit: GX_VT_NONE is 0 and GX_VT_STR is 1. The int crosses the COM
    /// boundary, so inserting a member before an existing one renumbers it. default(GX_VARTYPE) is
    /// GX_VT_NONE, the same value IGXNet.Send uses as its default.
    /// </summary>
    public enum GX_VARTYPE
    {
        GX_VT_NONE,
        GX_VT_STR
    }

    /// <summary>
    /// GX_NW_TCPIP is 0 and GX_NW_UDP is 1, which is what the native side receives through
    /// Protocol.
    /// </summary>
    public enum GX_NW_TYPE
    {
        GX_NW_TCPIP,
        GX_NW_UDP
    }

    /// <summary>
    /// GX_MEDIA_STATE_CLOSED is 0 and GX_MEDIA_STATE_OPEN is 1, so an uninitialized value reads as
    /// closed.
    /// </summary>
    public enum GX_MEDIA_STATE_CHANGE
    {
        GX_MEDIA_STATE_CLOSED,
        GX_MEDIA_STATE_OPEN
    }
}
