/*
 * Declares the managed entry points into the native ElnoNo library through P/Invoke, so the rest
 * of the assembly can drive connection, lobby, messaging, game-start and friend-list operations.
 * Every import shares one library name and the stdcall convention, and each string parameter is
 * marshaled as a null-terminated UTF-16 wide string. Most functions return void, so the call
 * itself hands nothing back; the few with return values give an init flag, the connection state, a
 * user id or the log level.
 */
using System;
using System.Runtime.InteropServices;


namespace Caldafen.PCSDK.NET.Matchmaking
{
    /// <summary>
    /// Has no access modifier, so it is internal and these imports are reachable only inside this
    /// assembly; every member is static.
    /// </summary>
    class NativeAPI
    {
        /// <summary>
        /// Must be a compile-time constant because attribute arguments require one; with no
        /// extension given, the runtime adds the platform's library extension when probing.
        /// </summary>
        private const string DLL_NAME = "ElnoNo";
        /// <summary>
        /// The native exports must be built with the same convention; on 32-bit x86 a mismatch
        /// unbalances the stack, while on x64 the setting has no effect.
        /// </summary>
        private const CallingConvention CALLING = CallingConvention.StdCall;

        /// <summary>
        /// Needs an explicit EntryPoint because the managed name differs from the export name; the
        /// struct is passed by reference, so the native side receives a pointer to it.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "ElnoNo_RegisterCallback", CallingConvention = CALLING)]
        public static extern void RegisterCallback(ref NativeCallback callback);

        /// <summary>
        /// The bool return uses default marshaling as a 4-byte Win32 BOOL, so the native function
        /// must return a 32-bit value where nonzero means true.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern bool ElnoNo_Init(int logLevel);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_UnInit();

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_Connect([MarshalAs(UnmanagedType.LPWStr)] string nickname);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_Disconnect();

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_RunCallback();

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern ElnoNoConnectionState ElnoNo_GetConnectionState();

        /// <summary>
        /// metaDataArray must point to unmanaged memory holding metaDataArrayCount entries that
        /// stays valid for the whole call; only the address crosses the boundary, so no element
        /// layout is checked here.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_JoinRandomLobby(IntPtr metaDataArray, int metaDataArrayCount, int maxUser);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_LeaveLobby([MarshalAs(UnmanagedType.LPWStr)] string lobby);

        /// <summary>
        /// data is a raw pointer with dataLength giving its length; the caller owns the buffer and
        /// must keep it allocated or pinned until the call returns.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_SendLobbyBinarydata([MarshalAs(UnmanagedType.LPWStr)] string lobby, IntPtr data, int dataLength, [MarshalAs(UnmanagedType.LPWStr)] string meta);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_SendLobbyMsg([MarshalAs(UnmanagedType.LPWStr)] string lobby, [MarshalAs(UnmanagedType.LPWStr)] string message, [MarshalAs(UnmanagedType.LPWStr)] string meta);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_StartGame([MarshalAs(UnmanagedType.LPWStr)] string lobby, [MarshalAs(UnmanagedType.LPWStr)] string serverIP, int serverPort);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_EndGame([MarshalAs(UnmanagedType.LPWStr)] string lobby, [MarshalAs(UnmanagedType.LPWStr)] string serverIP, int serverPort);

        /// <summary>
        /// pageOffset is a 64-bit long while pageCount is a 32-bit int, and the native signature
        /// must match these widths exactly.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_RequestLobbyList(long pageOffset, int pageCount);

        /// <summary>
        /// oper is an enum passed as its underlying integer value, so its numbering must match the
        /// native comparison codes.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_AddRequestLobbyListFilter([MarshalAs(UnmanagedType.LPWStr)] string keyToMatch, [MarshalAs(UnmanagedType.LPWStr)] string valueToMatch, ElnoNoComparisonType oper);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_GetMyLobbyList();

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_CreateLobby([MarshalAs(UnmanagedType.LPWStr)] string title, [MarshalAs(UnmanagedType.LPWStr)] string password, int maxUser);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_JoinLobby([MarshalAs(UnmanagedType.LPWStr)] string lobby, [MarshalAs(UnmanagedType.LPWStr)] string password);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_DestroyLobby([MarshalAs(UnmanagedType.LPWStr)] string lobby);

        /// <summary>
        /// UInt64 maps to an unsigned 64-bit native integer, the same type ElnoNo_GetUID returns.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_SetLobbyOwner([MarshalAs(UnmanagedType.LPWStr)] string lobby, UInt64 UID);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_SendLobbyInvitation([MarshalAs(UnmanagedType.LPWStr)] string lobby, UInt64 UID, [MarshalAs(UnmanagedType.LPWStr)] string message);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_SendRejectLobbyInvitation([MarshalAs(UnmanagedType.LPWStr)] string lobby, UInt64 UID);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_KickUser([MarshalAs(UnmanagedType.LPWStr)] string lobby, UInt64 UID);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_BanUser([MarshalAs(UnmanagedType.LPWStr)] string lobby, UInt64 UID);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_UnBanUser([MarshalAs(UnmanagedType.LPWStr)] string lobby, UInt64 UID);
        
        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_SetLobbyData([MarshalAs(UnmanagedType.LPWStr)] string lobby, [MarshalAs(UnmanagedType.LPWStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_GetLobbyData([MarshalAs(UnmanagedType.LPWStr)] string lobby);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_SetLobbyUserdata([MarshalAs(UnmanagedType.LPWStr)] string lobby, [MarshalAs(UnmanagedType.LPWStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_GetLobbyUserList([MarshalAs(UnmanagedType.LPWStr)] string lobby);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_GetLobbyBanUserList([MarshalAs(UnmanagedType.LPWStr)] string lobby);

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern void ElnoNo_GetMyFriendList();
        
        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern UInt64 ElnoNo_GetUID();

        [DllImport(DLL_NAME, CallingConvention = CALLING)]
        public static extern int ElnoNo_GetLogLevel();
    }
}
