/*
 * Defines the managed mirror of a native matchmaking callback table. It is a struct of delegate
 * fields, which the interop marshaler turns into C function pointers, along with the Cdecl
 * delegate signatures and the by-value payload structs those callbacks receive. Native code
 * invokes a callback with an Error_t and, for most events, one payload struct; the marshaler turns
 * its UTF-16 string pointers into managed strings. The payload's ToStruct then copies the fields
 * into a public ElnoNo type, walking any nested native arrays by pointer and count. Release swaps
 * the listed handlers for empty lambdas. Every layout here is sequential with 4-byte packing, so
 * the native headers must use the same field order, widths and packing.
 */
using System;
using System.Runtime.InteropServices;

namespace Caldafen.PCSDK.NET.Matchmaking
{
    /// <summary>
    /// Sequential layout makes each delegate field one function-pointer slot in declaration order,
    /// because the marshaler converts a delegate field into a native function pointer. Inserting,
    /// removing or reordering a field shifts every later slot, and native code would then call the
    /// wrong handler with the wrong payload type. A marshaled pointer stays callable only while its
    /// delegate is reachable, so the delegates stored here must stay referenced from managed code
    /// for as long as native code may call back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct NativeCallback
    {
        internal OnConnect _onConnect;
        internal OnDisconnect _onDisconnect;
        internal OnCreateLobby _onCreateLobby;
        internal OnDestroyLobby _onDestroyLobby;
        internal OnJoinLobby _onJoinLobby;
        internal OnUserJoin _onUserJoin;
        internal OnUpdateLobbyUser _onUpdateLobbyUser;
        internal OnUpdateLobbyData _onUpdateLobbyData;
        internal OnLeaveLobby _onLeaveLobby;
        internal OnUserLeave _onUserLeave;
        internal OnSendLobbyMessage _onSendLobbyMessage;
        internal OnRecvLobbyMessage _onRecvLobbyMessage;
        internal OnSendLobbyBinarydata _onSendLobbyBinarydata;
        internal OnRecvLobbyBinarydata _onRecvLobbyBinarydata;
        internal OnSendLobbyInvitation _onSendLobbyInvitation;
        internal OnRecvLobbyInvitation _onRecvLobbyInvitation;
        internal OnSendRejectLobbyInvitation _onSendRejectLobbyInvitation;
        internal OnRecvRejectLobbyInvitation _onRecvRejectLobbyInvitation;
        internal OnRequestLobbyList _onRequestLobbyList;
        internal OnGetLobbyUserList _onGetLobbyUserList;
        internal OnGetBanUserList _onGetBanUserList;
        internal OnGetMyLobbyList _onGetMyLobbyList;
        internal OnKickUser _onKickUser;
        internal OnBanUser _onBanUser;
        internal OnUnBanUser _onUnBanUser;
        internal OnSetLobbyOwner _onSetLobbyOwner;
        internal OnSetLobbyData _onSetLobbyData;
        internal OnGetLobbyData _onGetLobbyData;
        internal OnSetLobbyUserdata _onSetLobbyUserdata;
        internal OnStartGame _onStartGame;
        internal OnEndGame _onEndGame;
        internal OnGetMyFriendList _onGetMyFriendList;
        internal OnUserStatusChanged _onUserStatusChanged;

        /// <summary>
        /// Overwrites the handler fields with lambdas that ignore their arguments, so earlier
        /// delegates, and whatever their closures capture, are no longer referenced from this
        /// struct. Because NativeCallback is a struct, the call changes only the variable it is
        /// invoked on; a copy taken earlier still holds the old delegates. Function pointers
        /// already handed to native code still refer to the old delegates, which become collectable
        /// once nothing else holds them. The assignment order does not follow the field order and
        /// does not affect the result.
        /// </summary>
        internal void Release()
        {
            // OnConnect has a single parameter, so its replacement takes one argument; the other
            // replacements take the error plus one code or payload.
            _onConnect = k => { };
            _onDisconnect = (k, m) => { };
            _onCreateLobby = (k, m) => { };
            _onJoinLobby = (k, m) => { };
            _onUserJoin = (k, m) => { };
            _onUpdateLobbyData = (k, m) => { };
            _onUpdateLobbyUser = (k, m) => { };
            _onLeaveLobby = (k, m) => { };
            _onUserLeave = (k, m) => { };
            _onRecvLobbyMessage = (k, m) => { };
            _onSendLobbyMessage = (k, m) => { };
            _onRecvLobbyBinarydata = (k, m) => { };
            _onSendLobbyBinarydata = (k, m) => { };
            _onStartGame = (k, m) => { };
            _onEndGame = (k, m) => { };
            _onRequestLobbyList = (k, m) => { };
            _onSendLobbyInvitation = (k, m) => { };
            _onRecvLobbyInvitation = (k, m) => { };
            _onSendRejectLobbyInvitation = (k, m) => { };
            _onRecvRejectLobbyInvitation = (k, m) => { };
            _onGetLobbyUserList = (k, m) => { };
            _onGetBanUserList = (k, m) => { };
            _onGetMyLobbyList = (k, m) => { };
            _onKickUser = (k, m) => { };
            _onBanUser = (k, m) => { };
            _onUnBanUser = (k, m) => { };
            _onSetLobbyOwner = (k, m) => { };
            _onSetLobbyData = (k, m) => { };
            _onGetLobbyData = (k, m) => { };
            _onSetLobbyUserdata = (k, m) => { };
            _onGetMyFriendList = (k, m) => { };
            _onUserStatusChanged = (k, m) => { };
        }

        /// <summary>
        /// Cdecl means the caller removes the arguments, so it must match the native
        /// function-pointer type; on 32-bit x86 a mismatch corrupts the stack on each call. This
        /// callback receives only the error record.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnConnect(
            Error_t error);

        /// <summary>
        /// The disconnect code is passed by value as its enum type, so the enum's underlying
        /// integer width must equal the native parameter's width.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnDisconnect(
            Error_t error, ElnoNoDisconnectCode code);

        /// <summary>
        /// From here on each callback gets the error record first and then one payload struct by
        /// value. The marshaler builds the managed payload before the delegate runs, converting its
        /// string pointers into managed strings. IntPtr fields arrive as raw native addresses,
        /// which ToStruct reads through.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnCreateLobby(
            Error_t error, CreateLobby_t createLobby);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnDestroyLobby(
            Error_t error, DestroyLobby_t destroyLobby);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnJoinLobby(
            Error_t error, JoinLobby_t joinLobby);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnUserJoin(
            Error_t error, UserJoin_t userJoin);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnUpdateLobbyUser(
            Error_t error, UpdateLobbyUser_t updateLobbyUser);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnUpdateLobbyData(
            Error_t error, UpdateLobbyData_t updateLobbyData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnLeaveLobby(
            Error_t error, LeaveLobby_t leaveLobby);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnUserLeave(
            Error_t error, UserLeave_t userLeave);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnRecvLobbyMessage(
            Error_t error, RecvLobbyMessage_t recvLobbyMessage);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnSendLobbyMessage(
            Error_t error, SendLobbyMessage_t sendLobbyMessage);

        /// <summary>
        /// Binary payloads reach the delegate as a pointer and length; the bytes are copied only
        /// when ToStruct calls the byte-array helper.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnRecvLobbyBinarydata(
            Error_t error, RecvLobbyBinarydata_t recvLobbyBinarydata);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnSendLobbyBinarydata(
            Error_t error, SendLobbyBinarydata_t sendLobbyBinarydata);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnStartGame(
            Error_t error, StartGame_t startGame);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnEndGame(
            Error_t error, EndGame_t endGame);

        /// <summary>
        /// The lobby-list result is the only payload whose ToStruct uses its own element walker for
        /// full lobby records, together with the shared metadata helper for each record.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnRequestLobbyList(
            Error_t error, RequestLobbyList_t requestLobbyList);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnSendLobbyInvitation(
            Error_t error, SendLobbyInvitation_t sendLobbyInvitation);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnRecvLobbyInvitation(
            Error_t error, RecvLobbyInvitation_t recvLobbyInvitation);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnSendRejectLobbyInvitation(
            Error_t error, SendRejectLobbyInvitation_t rejectLobbyInvitation);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnRecvRejectLobbyInvitation(
            Error_t error, RecvRejectLobbyInvitation_t rejectLobbyInvitation);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnGetLobbyUserList(
            Error_t error, GetLobbyUserList_t userList);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnGetBanUserList(
            Error_t error, GetBanUserList_t userList);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnGetMyLobbyList(
            Error_t error, GetMyLobbyList_t getMyLobbyList);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnKickUser(
            Error_t error, KickUser_t kickUser);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnBanUser(
            Error_t error, BanUser_t banUser);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnUnBanUser(
            Error_t error, UnBanUser_t unBanUser);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnSetLobbyOwner(
            Error_t error, SetLobbyOwner_t setLobbyOwner);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnSetLobbyData(
            Error_t error, SetLobbyData_t setLobbyData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnGetLobbyData(
            Error_t error, GetLobbyData_t getLobbyData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnSetLobbyUserdata(
            Error_t error, SetLobbyUserdata_t setLobbyUserdata);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnGetMyFriendList(
            Error_t error, GetMyFriendList_t getMyFriendList);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void OnUserStatusChanged(
            Error_t error, UserStatusChanged_t userStatusChanged);

        /// <summary>
        /// First parameter of every callback. message is marshaled as LPStr, a narrow string (ANSI
        /// on Windows, UTF-8 elsewhere), unlike the payload strings, which are LPWStr (UTF-16). If
        /// either side's encoding changes, the text is garbled without any error being raised.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct Error_t
        {
            internal ElnoNoFunctionType functionType;
            internal ElnoNoResult result;
            [MarshalAs(UnmanagedType.LPStr)]
            internal string message;
            internal int externalError;

            /// <summary>
            /// Copies the four fields into the public error type in declaration order. No native
            /// memory is read here, since message was already turned into a managed string during
            /// marshaling.
            /// </summary>
            internal ElnoNoError ToStruct()
            {
                return new ElnoNoError(functionType, result, message, externalError);
            }
        }

        /// <summary>
        /// GetMyLobbyList_t reads this as an array element. It holds one wide-string pointer, so
        /// its size, and thus the array stride, is the pointer size: 4 bytes in a 32-bit process
        /// and 8 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct LobbyInfo_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;

            internal ElnoNoLobbyInfo ToStruct()
            {
                return new ElnoNoLobbyInfo(lobby);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct CreateLobby_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;

            internal ElnoNoCreateLobby ToStruct()
            {
                return new ElnoNoCreateLobby(lobby);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct DestroyLobby_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;

            internal ElnoNoDestroyLobby ToStruct()
            {
                return new ElnoNoDestroyLobby(lobby);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct JoinLobby_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string title;
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal int maxUser;
            /// <summary>
            /// I1 makes the flag a single byte, like a C++ bool. The default bool marshaling is a
            /// 4-byte BOOL, which would move lobbyDataArray and lobbyDataCount and make them read
            /// the wrong bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] internal bool isPasswordProtected;
            /// <summary>
            /// Pointer and count pair handed together to Util.MarshalPtrToMetaDataArray; both must
            /// describe the same native array.
            /// </summary>
            internal IntPtr lobbyDataArray;
            internal int lobbyDataCount;

            /// <summary>
            /// Constructor order differs from field order: lobby comes first, then maxUser, then
            /// title. Both are strings, so reordering these arguments to follow the fields would
            /// silently swap them without any compile error.
            /// </summary>
            internal ElnoNoJoinLobby ToStruct()
            {
                return new ElnoNoJoinLobby(
                    lobby, maxUser, title, isPasswordProtected,
                    Util.MarshalPtrToMetaDataArray(lobbyDataArray, lobbyDataCount));
            }
        }

        /// <summary>
        /// With Pack = 4 in a 32-bit process, UID sits at offset 4, right after the 4-byte lobby
        /// pointer; default packing would align it to 8. The native struct must be packed the same
        /// way, or UID and every field after it are misread.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct UserJoin_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong UID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string nickname;
            internal ElnoNoAffiliation affiliation;
            internal IntPtr userDataArray;
            internal int userDataCount;

            internal ElnoNoUserJoin ToStruct()
            {
                return new ElnoNoUserJoin(
                    lobby, UID, nickname, affiliation,
                    Util.MarshalPtrToMetaDataArray(userDataArray, userDataCount));
            }
        }

        /// <summary>
        /// Same layout as UserJoin_t; only the resulting event type differs, and arguments go to
        /// the constructor in the same order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct UpdateLobbyUser_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong UID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string nickname;
            internal ElnoNoAffiliation affiliation;
            internal IntPtr userDataArray;
            internal int userDataCount;

            internal ElnoNoUpdateLobbyUser ToStruct()
            {
                return new ElnoNoUpdateLobbyUser(
                    lobby, UID, nickname, affiliation,
                    Util.MarshalPtrToMetaDataArray(userDataArray, userDataCount));
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct UpdateLobbyData_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            /// <summary>
            /// Pointer and count pair converted by Util.MarshalPtrToMetaDataArray when ToStruct
            /// runs.
            /// </summary>
            internal IntPtr lobbyDataArray;
            internal int lobbyDataCount;

            internal ElnoNoUpdateLobbyData ToStruct()
            {
                return new ElnoNoUpdateLobbyData(
                    lobby,
                    Util.MarshalPtrToMetaDataArray(lobbyDataArray, lobbyDataCount));
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct LeaveLobby_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;

            internal ElnoNoLeaveLobby ToStruct()
            {
                return new ElnoNoLeaveLobby(lobby);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct UserLeave_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong UID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string nickname;

            internal ElnoNoUserLeave ToStruct()
            {
                return new ElnoNoUserLeave(lobby, UID, nickname);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct SendLobbyMessage_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong toUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string toNickname;
            [MarshalAs(UnmanagedType.LPWStr)] internal string message;
            [MarshalAs(UnmanagedType.LPWStr)] internal string meta;

            internal ElnoNoSendLobbyMessage ToStruct()
            {
                return new ElnoNoSendLobbyMessage(lobby, toUID, toNickname, message, meta);
            }
        }

        /// <summary>
        /// Mirror of SendLobbyMessage_t, with from-fields in place of to-fields; field layout and
        /// constructor argument order match it exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct RecvLobbyMessage_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong fromUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string fromNickname;
            [MarshalAs(UnmanagedType.LPWStr)] internal string message;
            [MarshalAs(UnmanagedType.LPWStr)] internal string meta;

            internal ElnoNoRecvLobbyMessage ToStruct()
            {
                return new ElnoNoRecvLobbyMessage(lobby, fromUID, fromNickname, message, meta);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct SendLobbyBinarydata_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong toUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string toNickname;
            /// <summary>
            /// Raw native address and its length, passed together to Util.MarshalPtrToByteArray.
            /// meta comes after them, so the native struct must keep the pointer and int in this
            /// position.
            /// </summary>
            internal IntPtr binarydata;
            internal int dataLength;
            [MarshalAs(UnmanagedType.LPWStr)] internal string meta;

            internal ElnoNoSendLobbyBinarydata ToStruct()
            {
                return new ElnoNoSendLobbyBinarydata(lobby, toUID, toNickname,
                    Util.MarshalPtrToByteArray(binarydata, dataLength), meta);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct RecvLobbyBinarydata_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong fromUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string fromNickname;
            internal IntPtr binarydata;
            internal int dataLength;
            [MarshalAs(UnmanagedType.LPWStr)] internal string meta;

            internal ElnoNoRecvLobbyBinarydata ToStruct()
            {
                return new ElnoNoRecvLobbyBinarydata(lobby, fromUID, fromNickname,
                    Util.MarshalPtrToByteArray(binarydata, dataLength), meta);
            }
        }

        /// <summary>
        /// pageOffset is a 64-bit field at offset 0, and pageCount follows at 8. In a 64-bit
        /// process Pack = 4 then puts lobbyDataArray at 12 instead of 16 and lobbysArrayCount at
        /// 20, for 24 bytes instead of 32, so the native struct must use 4-byte packing too.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct RequestLobbyList_t
        {
            internal long pageOffset;
            internal int pageCount;
            internal IntPtr lobbyDataArray;
            internal int lobbysArrayCount;

            /// <summary>
            /// lobbysArrayCount is the number of Lobbydata_t records at lobbyDataArray. The helper
            /// below converts them, rather than the shared Util helper, because each element is a
            /// full lobby record with its own nested metadata.
            /// </summary>
            internal ElnoNoRequestLobbyList ToStruct()
            {
                return new ElnoNoRequestLobbyList(pageOffset, pageCount,
                    MarshalPtrToLobbyDataArray(lobbyDataArray, lobbysArrayCount));
            }

            /// <summary>
            /// Walks a native array of Lobbydata_t records by a fixed stride. The stride comes from
            /// the managed layout, so it equals the native element size only while both sides use
            /// the same packing. With a count of 0 the loop never runs and the pointer is never
            /// read, so an empty array is returned even for a null pointer. A negative count makes
            /// the array allocation throw OverflowException.
            /// </summary>
            internal ElnoNoLobby[] MarshalPtrToLobbyDataArray(IntPtr arrayPtr, int arrayCount)
            {
                // In a 64-bit process Lobbydata_t measures 48 bytes under Pack = 4 (see its layout
                // comment), so element 2 starts at arrayPtr + 96.
                var size = Marshal.SizeOf(typeof(Lobbydata_t));

                var structArray = new Lobbydata_t[arrayCount];
                var retManagedObjects = new ElnoNoLobby[arrayCount];

                for (var i = 0; i < arrayCount; i++)
                {
                    // The address is computed in 64-bit arithmetic via ToInt64, so a 64-bit
                    // pointer is not truncated. In a 32-bit process, new IntPtr(long) throws
                    // OverflowException if the sum does not fit.
                    var itemPtr = new IntPtr(arrayPtr.ToInt64() + i * size);
                    // PtrToStructure copies one record and turns its two wide-string pointers into
                    // managed strings. The nested lobbyDataArray stays a native address until the
                    // metadata helper reads it below.
                    structArray[i] = (Lobbydata_t) Marshal.PtrToStructure(itemPtr, typeof(Lobbydata_t));

                    // Fields are copied by name into each result element, so the public type may
                    // order its fields differently from the native record.
                    retManagedObjects[i].title = structArray[i].title;
                    retManagedObjects[i].currentUsers = structArray[i].currentUsers;
                    retManagedObjects[i].maxUsers = structArray[i].maxUsers;
                    retManagedObjects[i].createAt = structArray[i].createAt;
                    retManagedObjects[i].lobby = structArray[i].lobby;
                    retManagedObjects[i].isPasswordProtected = structArray[i].isPasswordProtected;
                    // Each lobby's nested metadata is converted separately, using that element's
                    // own pointer and count.
                    retManagedObjects[i].metaData = Util.MarshalPtrToMetaDataArray(
                        structArray[i].lobbyDataArray, structArray[i].lobbyDataCount);
                }

                return retManagedObjects;
            }
        }

        /// <summary>
        /// lobby, serverIP and serverPort go to the constructor in field order; serverPort is a
        /// 4-byte int on the native side as well.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct StartGame_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            [MarshalAs(UnmanagedType.LPWStr)] internal string serverIP;
            internal int serverPort;

            internal ElnoNoStartGame ToStruct()
            {
                return new ElnoNoStartGame(lobby, serverIP, serverPort);
            }
        }

        /// <summary>
        /// Same layout and mapping as StartGame_t; only the resulting event type differs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct EndGame_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            [MarshalAs(UnmanagedType.LPWStr)] internal string serverIP;
            internal int serverPort;

            internal ElnoNoEndGame ToStruct()
            {
                return new ElnoNoEndGame(lobby, serverIP, serverPort);
            }
        }

        /// <summary>
        /// password sits between lobby and the target fields, and the constructor takes the same
        /// order, so the invitation carries it as a managed string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct SendLobbyInvitation_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            [MarshalAs(UnmanagedType.LPWStr)] internal string password;
            internal ulong toUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string toNickname;
            [MarshalAs(UnmanagedType.LPWStr)] internal string message;

            internal ElnoNoSendLobbyInvitation ToStruct()
            {
                return new ElnoNoSendLobbyInvitation(lobby, password, toUID, toNickname, message);
            }
        }

        /// <summary>
        /// Mirror of SendLobbyInvitation_t, with the sender's UID and nickname in place of the
        /// target's.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct RecvLobbyInvitation_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            [MarshalAs(UnmanagedType.LPWStr)] internal string password;
            internal ulong fromUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string fromNickname;
            [MarshalAs(UnmanagedType.LPWStr)] internal string message;

            internal ElnoNoRecvLobbyInvitation ToStruct()
            {
                return new ElnoNoRecvLobbyInvitation(lobby, password, fromUID, fromNickname, message);
            }
        }

        /// <summary>
        /// Reject payloads carry only the lobby and the peer, in the same three-field layout as the
        /// kick and ban payloads below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct SendRejectLobbyInvitation_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong toUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string toNickname;

            internal ElnoNoSendRejectLobbyInvitation ToStruct()
            {
                return new ElnoNoSendRejectLobbyInvitation(lobby, toUID, toNickname);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct RecvRejectLobbyInvitation_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong fromUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string fromNickname;

            internal ElnoNoRecvRejectLobbyInvitation ToStruct()
            {
                return new ElnoNoRecvRejectLobbyInvitation(lobby, fromUID, fromNickname);
            }
        }

        /// <summary>
        /// usersArray points to userCount consecutive LobbyUser_t records, converted by the helper
        /// below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct GetLobbyUserList_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal IntPtr usersArray;
            internal int userCount;

            internal ElnoNoGetLobbyUserList ToStruct()
            {
                return new ElnoNoGetLobbyUserList(lobby,
                    MarshalPtrToLobbyUserArray(usersArray, userCount));
            }

            /// <summary>
            /// Same stride walk as the lobby-list helper, over LobbyUser_t records; a zero count
            /// returns an empty array without reading usersArray. Each element's nested user
            /// metadata is converted separately, using its own pointer and count.
            /// </summary>
            internal ElnoNoLobbyUser[] MarshalPtrToLobbyUserArray(IntPtr arrayPtr, int arrayCount)
            {
                var size = Marshal.SizeOf(typeof(LobbyUser_t));

                var structArray = new LobbyUser_t[arrayCount];
                var retManagedObjects = new ElnoNoLobbyUser[arrayCount];

                for (var i = 0; i < arrayCount; i++)
                {
                    var itemPtr = new IntPtr(arrayPtr.ToInt64() + i * size);
                    structArray[i] = (LobbyUser_t) Marshal.PtrToStructure(itemPtr, typeof(LobbyUser_t));

                    retManagedObjects[i].UID = structArray[i].UID;
                    retManagedObjects[i].nickname = structArray[i].nickname;
                    retManagedObjects[i].affiliation = structArray[i].affiliation;
                    retManagedObjects[i].userDataArray = Util.MarshalPtrToMetaDataArray(
                        structArray[i].userDataArray, structArray[i].userDataCount);
                }

                return retManagedObjects;
            }
        }

        /// <summary>
        /// The ban list arrives in the same shape as the lobby user list, as LobbyUser_t records.
        /// Its helper repeats the same conversion, so a change to LobbyUser_t affects both lists.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct GetBanUserList_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal IntPtr usersArray;
            internal int userCount;

            internal ElnoNoGetBanUserList ToStruct()
            {
                return new ElnoNoGetBanUserList(lobby,
                    MarshalPtrToLobbyUserArray(usersArray, userCount));
            }

            internal ElnoNoLobbyUser[] MarshalPtrToLobbyUserArray(IntPtr arrayPtr, int arrayCount)
            {
                var size = Marshal.SizeOf(typeof(LobbyUser_t));

                var structArray = new LobbyUser_t[arrayCount];
                var retManagedObjects = new ElnoNoLobbyUser[arrayCount];

                for (var i = 0; i < arrayCount; i++)
                {
                    var itemPtr = new IntPtr(arrayPtr.ToInt64() + i * size);
                    structArray[i] = (LobbyUser_t) Marshal.PtrToStructure(itemPtr, typeof(LobbyUser_t));

                    retManagedObjects[i].UID = structArray[i].UID;
                    retManagedObjects[i].nickname = structArray[i].nickname;
                    retManagedObjects[i].affiliation = structArray[i].affiliation;
                    retManagedObjects[i].userDataArray = Util.MarshalPtrToMetaDataArray(structArray[i].userDataArray,
                        structArray[i].userDataCount);
                }

                return retManagedObjects;
            }
        }

        /// <summary>
        /// myLobbyIdList points to myLobbyIdCount LobbyInfo_t records, each a single wide-string
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct GetMyLobbyList_t
        {
            internal IntPtr myLobbyIdList;
            internal int myLobbyIdCount;

            internal ElnoNoGetMyLobbyList ToStruct()
            {
                return new ElnoNoGetMyLobbyList(MarshalPtrToMyLobbyArray(myLobbyIdList, myLobbyIdCount));
            }

            internal ElnoNoLobbyInfo[] MarshalPtrToMyLobbyArray(IntPtr arrayPtr, int arrayCount)
            {
                // The stride is the pointer size, so element 3 is read at arrayPtr + 24 in a
                // 64-bit process and at arrayPtr + 12 in a 32-bit one.
                var size = Marshal.SizeOf(typeof(LobbyInfo_t));

                var structArray = new LobbyInfo_t[arrayCount];
                var retManagedObjects = new ElnoNoLobbyInfo[arrayCount];

                for (var i = 0; i < arrayCount; i++)
                {
                    IntPtr itemPtr = new IntPtr(arrayPtr.ToInt64() + i * size);
                    structArray[i] = (LobbyInfo_t) Marshal.PtrToStructure(itemPtr, typeof(LobbyInfo_t));

                    // Only the lobby string is copied into each managed element.
                    retManagedObjects[i].lobby = structArray[i].lobby;
                }

                return retManagedObjects;
            }
        }

        /// <summary>
        /// The kick, ban, unban and owner-change payloads below share this three-field layout:
        /// lobby, target UID and target nickname, passed to their constructors in field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct KickUser_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong toUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string toNickname;

            internal ElnoNoKickUser ToStruct()
            {
                return new ElnoNoKickUser(lobby, toUID, toNickname);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct BanUser_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong toUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string toNickname;

            internal ElnoNoBanUser ToStruct()
            {
                return new ElnoNoBanUser(lobby, toUID, toNickname);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct UnBanUser_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong toUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string toNickname;

            internal ElnoNoUnBanUser ToStruct()
            {
                return new ElnoNoUnBanUser(lobby, toUID, toNickname);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct SetLobbyOwner_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal ulong toUID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string toNickname;

            internal ElnoNoSetLobbyOwner ToStruct()
            {
                return new ElnoNoSetLobbyOwner(lobby, toUID, toNickname);
            }
        }

        /// <summary>
        /// key and value are both UTF-16 strings, passed after lobby in field order;
        /// SetLobbyUserdata_t below has the identical layout and mapping.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct SetLobbyData_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            [MarshalAs(UnmanagedType.LPWStr)] internal string key;
            [MarshalAs(UnmanagedType.LPWStr)] internal string value;

            internal ElnoNoSetLobbyData ToStruct()
            {
                return new ElnoNoSetLobbyData(lobby, key, value);
            }
        }

        /// <summary>
        /// Carries the lobby's metadata as a pointer and count pair converted by
        /// Util.MarshalPtrToMetaDataArray, unlike SetLobbyData_t, which carries one key and value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct GetLobbyData_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            internal IntPtr lobbyDataArray;
            internal int lobbyDataCount;

            internal ElnoNoGetLobbyData ToStruct()
            {
                return new ElnoNoGetLobbyData(lobby,
                    Util.MarshalPtrToMetaDataArray(lobbyDataArray, lobbyDataCount));
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct SetLobbyUserdata_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            [MarshalAs(UnmanagedType.LPWStr)] internal string key;
            [MarshalAs(UnmanagedType.LPWStr)] internal string value;

            internal ElnoNoSetLobbyUserdata ToStruct()
            {
                return new ElnoNoSetLobbyUserdata(lobby, key, value);
            }
        }

        /// <summary>
        /// friendArray holds friendCount FriendInfo_t records, converted by the helper below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct GetMyFriendList_t
        {
            internal IntPtr friendArray;
            internal int friendCount;

            internal ElnoNoGetMyFriendList ToStruct()
            {
                return new ElnoNoGetMyFriendList(MarshalPtrToFriendArray(friendArray, friendCount));
            }

            /// <summary>
            /// Same stride walk as the other list helpers. Friend records have no nested arrays, so
            /// each element is a direct copy of UID, nickname, profile and status. A zero count
            /// yields an empty array without touching friendArray.
            /// </summary>
            internal ElnoNoFriendInfo[] MarshalPtrToFriendArray(IntPtr arrayPtr, int arrayCount)
            {
                var size = Marshal.SizeOf(typeof(FriendInfo_t));

                var structArray = new FriendInfo_t[arrayCount];
                var retManagedObjects = new ElnoNoFriendInfo[arrayCount];

                for (var i = 0; i < arrayCount; i++)
                {
                    IntPtr itemPtr = new IntPtr(arrayPtr.ToInt64() + i * size);
                    structArray[i] = (FriendInfo_t) Marshal.PtrToStructure(itemPtr, typeof(FriendInfo_t));

                    retManagedObjects[i].UID = structArray[i].UID;
                    retManagedObjects[i].nickname = structArray[i].nickname;
                    retManagedObjects[i].profile = structArray[i].profile;
                    retManagedObjects[i].status = structArray[i].status;
                }

                return retManagedObjects;
            }
        }

        /// <summary>
        /// Has no lobby field: the payload carries only the user's UID, nickname and status, passed
        /// to the constructor in that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct UserStatusChanged_t
        {
            internal ulong UID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string nickname;
            internal ElnoNoUserStatus status;

            internal ElnoNoUserStatusChanged ToStruct()
            {
                return new ElnoNoUserStatusChanged(UID, nickname, status);
            }
        }

        /// <summary>
        /// No ToStruct; MarshalPtrToFriendArray copies its fields itself. In a 64-bit process
        /// nickname and profile follow UID at offsets 8 and 16; in a 32-bit one, at 8 and 12.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct FriendInfo_t
        {
            internal ulong UID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string nickname;
            [MarshalAs(UnmanagedType.LPWStr)] internal string profile;
            internal ElnoNoUserStatus status;
        }

        /// <summary>
        /// Element of both the lobby user list and the ban list. Like UserJoin_t it ends with a
        /// metadata pointer and count, but it has no lobby field; the lobby name is held once by
        /// the enclosing GetLobbyUserList_t or GetBanUserList_t.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct LobbyUser_t
        {
            internal ulong UID;
            [MarshalAs(UnmanagedType.LPWStr)] internal string nickname;
            internal ElnoNoAffiliation affiliation;
            internal IntPtr userDataArray;
            internal int userDataCount;
        }

        /// <summary>
        /// Under Pack = 4 in a 64-bit process the fields fall at title 0, currentUsers 8, maxUsers
        /// 12, createAt 16, lobby 24, isPasswordProtected 32, lobbyDataArray 36 (not 40) and
        /// lobbyDataCount 44, for 48 bytes in total. Default packing would give 56, so the native
        /// record must be packed to 4, or every element after the first is read from the wrong
        /// address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct Lobbydata_t
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string title;
            internal int currentUsers;
            internal int maxUsers;
            internal long createAt;
            [MarshalAs(UnmanagedType.LPWStr)] internal string lobby;
            /// <summary>
            /// I1 matches a one-byte native bool, as in JoinLobby_t.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] internal bool isPasswordProtected;
            internal IntPtr lobbyDataArray;
            internal int lobbyDataCount;
        }
    }
}
