/*
 * Exposes a native matchmaking library to .NET through one static facade. Initialize fills a
 * NativeCallback with the private On* handlers, registers it with NativeAPI, and then calls
 * ElnoNo_Init. Each handler converts the native error and payload with ToStruct and passes them to
 * the matching delegate on Callback, if one is set. The public request methods forward their
 * arguments to NativeAPI and return nothing, so any outcome can reach the application only through
 * those Callback delegates. Util copies metadata and byte arrays between managed and unmanaged
 * memory for these calls. The ElnoNo* structs are plain value types whose constructors set every
 * field.
 */
using System;
using System.Runtime.InteropServices;

namespace Caldafen.PCSDK.NET.Matchmaking
{
	/// <summary>
	/// Every member is static, so the process shares a single nativeCallback, Callback object,
	/// nickname and log level per AppDomain; there is no instance to create or dispose.
	/// </summary>
	public class CaldafenMatchSDK
	{
		#region private
		/// <summary>
		/// Static, so the handler delegates assigned to it in Initialize stay reachable from
		/// managed code for as long as the class is loaded, not just for the duration of
		/// Initialize.
		/// </summary>
		static NativeCallback nativeCallback = new NativeCallback();

		/// <summary>
		/// Every On* handler follows this pattern: convert the native error (and payload, if any)
		/// with ToStruct, then invoke the matching Callback delegate. When the application has set
		/// no delegate, the event is dropped; nothing is queued for a handler assigned later.
		/// </summary>
		static private void OnConnect(NativeCallback.Error_t error)
		{
			if (_caldafenCallback.EventConnect != null)
				_caldafenCallback.EventConnect(error.ToStruct());
		}

		/// <summary>
		/// The disconnect code is passed through as-is; only the error goes through ToStruct,
		/// because the code is already the public enum type.
		/// </summary>
		static private void OnDisconnect(NativeCallback.Error_t error, ElnoNoDisconnectCode code)
		{
			if (_caldafenCallback.EventDisconnect != null)
				_caldafenCallback.EventDisconnect(error.ToStruct(), code);
		}

		/// <summary>
		/// The delegate is read at event time rather than captured at Initialize, so the
		/// application can replace Callback.EventJoinLobby between events and the next one goes to
		/// the new handler.
		/// </summary>
		static private void OnJoinLobby(NativeCallback.Error_t error, NativeCallback.JoinLobby_t joinLobby)
		{
			if (_caldafenCallback.EventJoinLobby != null)
				_caldafenCallback.EventJoinLobby(error.ToStruct(), joinLobby.ToStruct());
		}

		static private void OnUserJoin(NativeCallback.Error_t error, NativeCallback.UserJoin_t userJoin)
		{
			if (_caldafenCallback.EventUserJoin != null)
				_caldafenCallback.EventUserJoin(error.ToStruct(), userJoin.ToStruct());
		}

		static private void OnLeaveLobby(NativeCallback.Error_t error, NativeCallback.LeaveLobby_t leaveLobby)
		{
			if (_caldafenCallback.EventLeaveLobby != null)
				_caldafenCallback.EventLeaveLobby(error.ToStruct(), leaveLobby.ToStruct());
		}

		static private void OnUserLeave(NativeCallback.Error_t error, NativeCallback.UserLeave_t userLeave)
		{
			if (_caldafenCallback.EventUserLeave != null)
				_caldafenCallback.EventUserLeave(error.ToStruct(), userLeave.ToStruct());
		}

		static private void OnRecvLobbyMessage(NativeCallback.Error_t error, NativeCallback.RecvLobbyMessage_t recvLobbyMessage)
		{
			if (_caldafenCallback.EventRecvLobbyMessage != null)
				_caldafenCallback.EventRecvLobbyMessage(error.ToStruct(), recvLobbyMessage.ToStruct());
		}

		static private void OnSendLobbyMessage(NativeCallback.Error_t error, NativeCallback.SendLobbyMessage_t sendLobbyMessage)
		{
			if (_caldafenCallback.EventSendLobbyMessage != null)
				_caldafenCallback.EventSendLobbyMessage(error.ToStruct(), sendLobbyMessage.ToStruct());
		}

		/// <summary>
		/// Binary payloads arrive through the same path as text messages; any copying of the bytes
		/// out of native memory belongs to RecvLobbyBinarydata_t.ToStruct, not to this forwarder.
		/// </summary>
		static private void OnRecvLobbyBinarydata(NativeCallback.Error_t error, NativeCallback.RecvLobbyBinarydata_t recvLobbyBinarydata)
		{
			if (_caldafenCallback.EventRecvLobbyBinarydata != null)
				_caldafenCallback.EventRecvLobbyBinarydata(error.ToStruct(), recvLobbyBinarydata.ToStruct());
		}

		static private void OnSendLobbyBinarydata(NativeCallback.Error_t error, NativeCallback.SendLobbyBinarydata_t sendLobbyBinarydata)
		{
			if (_caldafenCallback.EventSendLobbyBinarydata != null)
				_caldafenCallback.EventSendLobbyBinarydata(error.ToStruct(), sendLobbyBinarydata.ToStruct());
		}

		static private void OnStartGame(NativeCallback.Error_t error, NativeCallback.StartGame_t startGame)
		{
			if (_caldafenCallback.EventStartGame != null)
				_caldafenCallback.EventStartGame(error.ToStruct(), startGame.ToStruct());
		}

		static private void OnEndGame(NativeCallback.Error_t error, NativeCallback.EndGame_t endGame)
		{
			if (_caldafenCallback.EventEndGame != null)
				_caldafenCallback.EventEndGame(error.ToStruct(), endGame.ToStruct());
		}

		static private void OnCreateLobby(NativeCallback.Error_t error, NativeCallback.CreateLobby_t createLobby)
		{
			if (_caldafenCallback.EventCreateLobby != null)
				_caldafenCallback.EventCreateLobby(error.ToStruct(), createLobby.ToStruct());
		}

		static private void OnUpdateLobbyUser(NativeCallback.Error_t error, NativeCallback.UpdateLobbyUser_t updateLobbyUser)
		{
			if (_caldafenCallback.EventUpdateLobbyUser != null)
				_caldafenCallback.EventUpdateLobbyUser(error.ToStruct(), updateLobbyUser.ToStruct());
		}

		static private void OnUpdateLobbyData(NativeCallback.Error_t error, NativeCallback.UpdateLobbyData_t updateLobbyData)
		{
			if (_caldafenCallback.EventUpdateLobbyData != null)
				_caldafenCallback.EventUpdateLobbyData(error.ToStruct(), updateLobbyData.ToStruct());
		}

		/// <summary>
		/// Results of RequestLobbyList (and of any filters added before it) are delivered here; the
		/// request method itself returns nothing.
		/// </summary>
		static private void OnRequestLobbyList(NativeCallback.Error_t error, NativeCallback.RequestLobbyList_t requestLobbyList)
		{
			if (_caldafenCallback.EventRequestLobbyList != null)
				_caldafenCallback.EventRequestLobbyList(error.ToStruct(), requestLobbyList.ToStruct());
		}

		static private void OnDestroyLobby(NativeCallback.Error_t error, NativeCallback.DestroyLobby_t destroyLobby)
		{
			if (_caldafenCallback.EventDestroyLobby != null)
				_caldafenCallback.EventDestroyLobby(error.ToStruct(), destroyLobby.ToStruct());
		}

		static private void OnGetMyLobbyList(NativeCallback.Error_t error, NativeCallback.GetMyLobbyList_t getMyLobbyList)
		{
			if (_caldafenCallback.EventGetMyLobbyList != null)
				_caldafenCallback.EventGetMyLobbyList(error.ToStruct(), getMyLobbyList.ToStruct());
		}

		static private void OnGetLobbyUserList(NativeCallback.Error_t error, NativeCallback.GetLobbyUserList_t getLobbyUserList)
		{
			if (_caldafenCallback.EventGetLobbyUserList != null)
				_caldafenCallback.EventGetLobbyUserList(error.ToStruct(), getLobbyUserList.ToStruct());
		}

		static private void OnGetLobbyData(NativeCallback.Error_t error, NativeCallback.GetLobbyData_t getLobbyData)
		{
			if (_caldafenCallback.EventGetLobbyData != null)
				_caldafenCallback.EventGetLobbyData(error.ToStruct(), getLobbyData.ToStruct());
		}

		static private void OnGetBanUserList(NativeCallback.Error_t error, NativeCallback.GetBanUserList_t getBanUserList)
		{
			if (_caldafenCallback.EventGetBanUserList != null)
				_caldafenCallback.EventGetBanUserList(error.ToStruct(), getBanUserList.ToStruct());
		}

		static private void OnSendLobbyInvitation(NativeCallback.Error_t error, NativeCallback.SendLobbyInvitation_t sendLobbyInvitation)
		{
			if (_caldafenCallback.EventSendLobbyInvitation != null)
				_caldafenCallback.EventSendLobbyInvitation(error.ToStruct(), sendLobbyInvitation.ToStruct());
		}

		static private void OnRecvLobbyInvitation(NativeCallback.Error_t error, NativeCallback.RecvLobbyInvitation_t recvLobbyInvitation)
		{
			if (_caldafenCallback.EventRecvLobbyInvitation != null)
				_caldafenCallback.EventRecvLobbyInvitation(error.ToStruct(), recvLobbyInvitation.ToStruct());
		}

		static private void OnSendRejectLobbyInvitation(NativeCallback.Error_t error, NativeCallback.SendRejectLobbyInvitation_t sendRejectLobbyInvitation)
		{
			if (_caldafenCallback.EventSendRejectLobbyInvitation != null)
				_caldafenCallback.EventSendRejectLobbyInvitation(error.ToStruct(), sendRejectLobbyInvitation.ToStruct());
		}

		static private void OnRecvRejectLobbyInvitation(NativeCallback.Error_t error, NativeCallback.RecvRejectLobbyInvitation_t recvRejectLobbyInvitation)
		{
			if (_caldafenCallback.EventRecvRejectLobbyInvitation != null)
				_caldafenCallback.EventRecvRejectLobbyInvitation(error.ToStruct(), recvRejectLobbyInvitation.ToStruct());
		}

		static private void OnKickUser(NativeCallback.Error_t error, NativeCallback.KickUser_t kickUser)
		{
			if (_caldafenCallback.EventKickUser != null)
				_caldafenCallback.EventKickUser(error.ToStruct(), kickUser.ToStruct());
		}

		static private void OnBanUser(NativeCallback.Error_t error, NativeCallback.BanUser_t banUser)
		{
			if (_caldafenCallback.EventBanUser != null)
				_caldafenCallback.EventBanUser(error.ToStruct(), banUser.ToStruct());
		}

		static private void OnUnBanUser(NativeCallback.Error_t error, NativeCallback.UnBanUser_t unBanUser)
		{
			if (_caldafenCallback.EventUnBanUser != null)
				_caldafenCallback.EventUnBanUser(error.ToStruct(), unBanUser.ToStruct());
		}

		static private void OnSetLobbyOwner(NativeCallback.Error_t error, NativeCallback.SetLobbyOwner_t setLobbyOwner)
		{
			if (_caldafenCallback.EventSetLobbyOwner != null)
				_caldafenCallback.EventSetLobbyOwner(error.ToStruct(), setLobbyOwner.ToStruct());
		}

		static private void OnSetLobbyData(NativeCallback.Error_t error, NativeCallback.SetLobbyData_t setLobbyData)
		{
			if (_caldafenCallback.EventSetLobbyData != null)
				_caldafenCallback.EventSetLobbyData(error.ToStruct(), setLobbyData.ToStruct());
		}

		static private void OnSetLobbyUserdata(NativeCallback.Error_t error, NativeCallback.SetLobbyUserdata_t setLobbyUserdata)
		{
			if (_caldafenCallback.EventSetLobbyUserdata != null)
				_caldafenCallback.EventSetLobbyUserdata(error.ToStruct(), setLobbyUserdata.ToStruct());
		}

		static private void OnGetMyFriendList(NativeCallback.Error_t error, NativeCallback.GetMyFriendList_t getMyFriendList)
		{
			if (_caldafenCallback.EventGetMyFriendList != null)
				_caldafenCallback.EventGetMyFriendList(error.ToStruct(), getMyFriendList.ToStruct());
		}

		/// <summary>
		/// Unlike most handlers, this one is not tied to a single lobby: its payload carries only a
		/// user id, nickname and status.
		/// </summary>
		static private void OnUserStatusChanged(NativeCallback.Error_t error, NativeCallback.UserStatusChanged_t userStatusChanged)
		{
			if (_caldafenCallback.EventUserStatusChanged != null)
				_caldafenCallback.EventUserStatusChanged(error.ToStruct(), userStatusChanged.ToStruct());
		}
		#endregion
		#region public
		/// <summary>
		/// Set by Connect before the native connect call runs, so it reflects the name that was
		/// requested, not one confirmed by the server; it is an empty string until Connect is first
		/// called.
		/// </summary>
		static private string _nickname = "";
		static public string Nickname { get { return _nickname; } }
		/// <summary>
		/// Not cached: every read calls ElnoNo_GetUID, so the value is whatever the native side
		/// reports at that moment.
		/// </summary>
		static public ulong UID { get { return NativeAPI.ElnoNo_GetUID(); } }
		/// <summary>
		/// Created with the class and never replaced, so application code can set delegates on
		/// Callback before or after Initialize, and the On* handlers always read from this same
		/// object.
		/// </summary>
		static private ElnoNoCallback _caldafenCallback = new ElnoNoCallback();
		static public ElnoNoCallback Callback { get { return _caldafenCallback; } }
		/// <summary>
		/// Passed to ElnoNo_Init by Initialize; the default 5 is used unless LogLevel is set before
		/// that call.
		/// </summary>
		static private int _logLevel = 5;
		/// <summary>
		/// Asymmetric: the setter only stores the value for the next Initialize, while the getter
		/// asks the native library. Setting 2 after Initialize therefore changes nothing that the
		/// getter returns until Initialize runs again.
		/// </summary>
		static public int LogLevel {
			get { return NativeAPI.ElnoNo_GetLogLevel(); }
			set { _logLevel = value; }
		}

		/// <summary>
		/// Returns true only when ElnoNo_Init reports success; it must run before the request
		/// methods so that native events have handlers to land in.
		/// </summary>
		static public bool Initialize()
		{
			// All thirty-three handler slots are filled before RegisterCallback, so the value
			// handed over by ref already carries every handler.
			nativeCallback._onConnect = OnConnect;
			nativeCallback._onDisconnect = OnDisconnect;
			nativeCallback._onJoinLobby = OnJoinLobby;
			nativeCallback._onUserJoin = OnUserJoin;
			nativeCallback._onLeaveLobby = OnLeaveLobby;
			nativeCallback._onUserLeave = OnUserLeave;
			nativeCallback._onSendLobbyMessage = OnSendLobbyMessage;
			nativeCallback._onRecvLobbyMessage = OnRecvLobbyMessage;
			nativeCallback._onSendLobbyBinarydata = OnSendLobbyBinarydata;
			nativeCallback._onRecvLobbyBinarydata = OnRecvLobbyBinarydata;
			nativeCallback._onStartGame = OnStartGame;
			nativeCallback._onEndGame = OnEndGame;
			nativeCallback._onRequestLobbyList = OnRequestLobbyList;
			nativeCallback._onCreateLobby = OnCreateLobby;
			nativeCallback._onDestroyLobby = OnDestroyLobby;
			nativeCallback._onGetMyLobbyList = OnGetMyLobbyList;
			nativeCallback._onGetLobbyUserList = OnGetLobbyUserList;
			nativeCallback._onGetLobbyData = OnGetLobbyData;
			nativeCallback._onGetBanUserList = OnGetBanUserList;
			nativeCallback._onSendLobbyInvitation = OnSendLobbyInvitation;
			nativeCallback._onRecvLobbyInvitation = OnRecvLobbyInvitation;
			nativeCallback._onSendRejectLobbyInvitation = OnSendRejectLobbyInvitation;
			nativeCallback._onRecvRejectLobbyInvitation = OnRecvRejectLobbyInvitation;
			nativeCallback._onKickUser = OnKickUser;
			nativeCallback._onBanUser = OnBanUser;
			nativeCallback._onUnBanUser = OnUnBanUser;
			nativeCallback._onSetLobbyOwner = OnSetLobbyOwner;
			nativeCallback._onSetLobbyData = OnSetLobbyData;
			nativeCallback._onSetLobbyUserdata = OnSetLobbyUserdata;
			nativeCallback._onUpdateLobbyUser = OnUpdateLobbyUser;
			nativeCallback._onUpdateLobbyData = OnUpdateLobbyData;
			nativeCallback._onGetMyFriendList = OnGetMyFriendList;
			nativeCallback._onUserStatusChanged = OnUserStatusChanged;
			// Registration comes before ElnoNo_Init and sits outside the try, so an exception here
			// propagates to the caller instead of becoming false.
			NativeAPI.RegisterCallback(ref nativeCallback);
			
			// Any exception thrown by ElnoNo_Init is swallowed and reported as false; the
			// callbacks stay registered even in that case.
			try {
				return NativeAPI.ElnoNo_Init(_logLevel);
			}
			catch {
			} 
			return false; 
			
		}

		/// <summary>
		/// Releases the managed callback holder first and only then shuts down the native side.
		/// </summary>
		static public void UnInitialize()
		{
			nativeCallback.Release();
			NativeAPI.ElnoNo_UnInit ();
		}

		/// <summary>
		/// A straight pass-through to ElnoNo_RunCallback; the facade keeps no queue of its own, so
		/// whatever it dispatches is decided on the native side.
		/// </summary>
		static public void RunCallback()
		{
			NativeAPI.ElnoNo_RunCallback ();
		}

		static public ElnoNoConnectionState GetConnectionState()
		{
			return NativeAPI.ElnoNo_GetConnectionState ();
		}

		/// <summary>
		/// The nickname is cached before the connect request is issued, so Nickname changes even if
		/// the connection later fails.
		/// </summary>
		static public void Connect(string nickname)
		{
			_nickname = nickname;
			NativeAPI.ElnoNo_Connect (nickname);
		}

		static public void Disconnect()
		{
			NativeAPI.ElnoNo_Disconnect ();
		}

		/// <summary>
		/// metaDataArray must be non-null, because both Util.MarshalMetaDataArrayToPtr and the
		/// Length argument dereference it. Its element count is passed alongside the pointer so the
		/// native side knows how many Metadata_t records to read.
		/// </summary>
		static public void JoinRandomLobby(ElnoNoMetadata[] metaDataArray, int maxUser)
		{
			IntPtr ptr = Util.MarshalMetaDataArrayToPtr(metaDataArray);
			NativeAPI.ElnoNo_JoinRandomLobby(ptr, metaDataArray.Length, maxUser);
			// The block is freed as soon as the native call returns, so the native side has to
			// finish with, or copy, the metadata during the call itself.
			if (ptr != IntPtr.Zero) {
				Marshal.FreeHGlobal(ptr);
			}
		}

		static public void LeaveLobby(string lobby)
		{
			NativeAPI.ElnoNo_LeaveLobby(lobby);
		}

		/// <summary>
		/// data must be non-null; its bytes are copied into a fresh unmanaged buffer whose length
		/// is sent with it, and the buffer is freed right after the call.
		/// </summary>
		static public void SendLobbyBinarydata(string lobby, byte[] data, string meta)
		{
			IntPtr ptr = Util.MarshalByteArrayToPtr(data);
			NativeAPI.ElnoNo_SendLobbyBinarydata(lobby, ptr, data.Length, meta);
			if (ptr != IntPtr.Zero) {
				Marshal.FreeHGlobal(ptr);
			}
		}

		/// <summary>
		/// Text message and meta are plain strings marshalled by the NativeAPI declaration; unlike
		/// binary data, no Util copy is needed here.
		/// </summary>
		static public void SendLobbyMsg(string lobby, string message, string meta)
		{
			NativeAPI.ElnoNo_SendLobbyMsg (lobby, message, meta);
		}

		/// <summary>
		/// StartGame and EndGame take the same lobby, server address and port triple; this class
		/// does not validate the address or port.
		/// </summary>
		static public void StartGame(string lobby, string serverIP, int serverPort)
		{
			NativeAPI.ElnoNo_StartGame (lobby, serverIP, serverPort);
		}

		static public void EndGame(string lobby, string serverIP, int serverPort)
		{
			NativeAPI.ElnoNo_EndGame (lobby, serverIP, serverPort);
		}

		/// <summary>
		/// pageOffset is 64-bit while maxCount is int, matching the ElnoNoRequestLobbyList
		/// payload's pageOffset and pageCount fields.
		/// </summary>
		static public void RequestLobbyList(Int64 pageOffset, int maxCount)
		{
			NativeAPI.ElnoNo_RequestLobbyList (pageOffset, maxCount);
		}

		/// <summary>
		/// Only forwards the filter; how filters combine with later RequestLobbyList calls is
		/// decided by the native library.
		/// </summary>
		static public void AddRequestLobbyListFilter(string keyToMatch, string valueToMatch, ElnoNoComparisonType oper)
		{
			NativeAPI.ElnoNo_AddRequestLobbyListFilter (keyToMatch, valueToMatch, oper);
		}

		static public void GetMyLobbyList()
		{
			NativeAPI.ElnoNo_GetMyLobbyList ();
		}

		/// <summary>
		/// The password is passed as a plain string with no processing in this layer.
		/// </summary>
		static public void CreateLobby(string title, string password, int maxUser)
		{
			NativeAPI.ElnoNo_CreateLobby (title, password, maxUser);
		}

		static public void JoinLobby(string lobby, string password)
		{
			NativeAPI.ElnoNo_JoinLobby (lobby, password);
		}

		static public void DestroyLobby(string lobby)
		{
			NativeAPI.ElnoNo_DestroyLobby(lobby);
		}

		/// <summary>
		/// Inside this method and the ones below, UID refers to the ulong parameter, which hides
		/// the static UID property, so the current user's id is never substituted by accident.
		/// </summary>
		static public void SetLobbyOwner(string lobby, ulong UID)
		{
			NativeAPI.ElnoNo_SetLobbyOwner(lobby, UID);
		}

		static public void SendLobbyInvitation(string lobby, ulong UID, string message)
		{
			NativeAPI.ElnoNo_SendLobbyInvitation(lobby, UID, message);
		}

		static public void SendRejectLobbyInvitation(string lobby, ulong UID)
		{
			NativeAPI.ElnoNo_SendRejectLobbyInvitation(lobby, UID);
		}

		static public void KickUser(string lobby, ulong UID)
		{
			NativeAPI.ElnoNo_KickUser(lobby, UID);
		}

		static public void BanUser(string lobby, ulong UID)
		{
			NativeAPI.ElnoNo_BanUser(lobby, UID);
		}

		static public void UnBanUser(string lobby, ulong UID)
		{
			NativeAPI.ElnoNo_UnBanUser(lobby, UID);
		}

		static public void SetLobbyData(string lobby, string key, string value)
		{
			NativeAPI.ElnoNo_SetLobbyData(lobby, key, value);
		}

		static public void GetLobbyData(string lobby)
		{
			NativeAPI.ElnoNo_GetLobbyData(lobby);
		}

		static public void SetLobbyUserdata(string lobby, string key, string value)
		{
			NativeAPI.ElnoNo_SetLobbyUserdata(lobby, key, value);
		}

		static public void GetLobbyUserList(string lobby)
		{
			NativeAPI.ElnoNo_GetLobbyUserList(lobby);
		}

		static public void GetLobbyBanUserList(string lobby)
		{
			NativeAPI.ElnoNo_GetLobbyBanUserList(lobby);
		}

		static public void GetMyFriendList()
		{
			NativeAPI.ElnoNo_GetMyFriendList();
		}

		#endregion
	}
	
	/// <summary>
	/// Each method allocates a new result, either a managed array or an unmanaged block; blocks
	/// returned by the two ...ToPtr methods belong to the caller, who frees them with
	/// Marshal.FreeHGlobal.
	/// </summary>
	internal class Util
	{
		/// <summary>
		/// Two pointer-sized fields, each pointing to a null-terminated UTF-16 string, so the
		/// struct is 8 bytes in a 32-bit process and 16 bytes in a 64-bit one; the native library
		/// must use the same layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		internal struct Metadata_t
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string key;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string value;
		}

		/// <summary>
		/// Reads arrayCount consecutive Metadata_t records starting at arrayPtr and copies their
		/// strings into managed ElnoNoMetadata values; a count of 0 yields an empty array without
		/// touching the pointer.
		/// </summary>
		internal static ElnoNoMetadata[] MarshalPtrToMetaDataArray(IntPtr arrayPtr, int arrayCount)
		{
			int size = Marshal.SizeOf(typeof(Metadata_t));
			Metadata_t[] metadatas = new Metadata_t[arrayCount];
			ElnoNoMetadata[] metadataArray = new ElnoNoMetadata[arrayCount];
			for (int i = 0; i < arrayCount; ++i)
			{
				// The address is computed in 64-bit arithmetic to avoid truncation on 64-bit
				// hosts; with a 16-byte struct, i = 2 reads from arrayPtr + 32.
				IntPtr ptr = new IntPtr(arrayPtr.ToInt64() + i * size);
				// PtrToStructure copies the pointed-to UTF-16 text into new managed strings, so
				// the result stays valid after the native memory goes away.
				metadatas[i] = (Metadata_t)Marshal.PtrToStructure(ptr, typeof(Metadata_t));
				metadataArray[i].key = metadatas[i].key;
				metadataArray[i].value = metadatas[i].value;
			}
			return metadataArray;
		}

		/// <summary>
		/// Lays the array out as consecutive Metadata_t records in one block of SizeOf × Length
		/// bytes, mirroring the reading method, and returns the block's start address.
		/// </summary>
		internal static IntPtr MarshalMetaDataArrayToPtr(ElnoNoMetadata[] metaArray)
		{
			int cnt = metaArray.Length;
			IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Metadata_t)) * cnt);
			long nPtr = ptr.ToInt64();
			Metadata_t[] metaRef = new Metadata_t[cnt];
			for (int i = 0; i < cnt; ++i)
			{
				metaRef[i].key = metaArray[i].key;
				metaRef[i].value = metaArray[i].value;
				IntPtr targetPtr = new IntPtr(nPtr);
				// fDeleteOld is false because the block is fresh from AllocHGlobal; passing true
				// would make the marshaller try to free the uninitialised string pointers it
				// contains.
				Marshal.StructureToPtr(metaRef[i], targetPtr, false);
				// The write cursor advances by one struct size per element, so element 3 of a
				// 16-byte layout lands at ptr + 48.
				nPtr += Marshal.SizeOf(typeof(Metadata_t));
			}
			return ptr;
		}

		/// <summary>
		/// Copies exactly arrayCount bytes from native memory; a negative count makes Marshal.Copy
		/// throw.
		/// </summary>
		internal static byte[] MarshalPtrToByteArray(IntPtr arrayPtr, int arrayCount)
		{
			byte[] byteArray = new byte[arrayCount];
			Marshal.Copy(arrayPtr, byteArray, 0, arrayCount);
			return byteArray;
		}

		/// <summary>
		/// Allocates exactly Length bytes and copies the whole array in; the caller releases the
		/// block.
		/// </summary>
		internal static IntPtr MarshalByteArrayToPtr(byte[] dataArray)
		{
			int cnt = dataArray.Length;
			IntPtr ptr = Marshal.AllocHGlobal(cnt);
			Marshal.Copy(dataArray, 0, ptr, cnt);
			return ptr;
		}
	}

	/// <summary>
	/// Paired with every event payload; functionType and result carry public enums, while
	/// externalError is passed through as a raw int for the application to inspect.
	/// </summary>
	public struct ElnoNoError
	{
		public ElnoNoFunctionType functionType;
		public ElnoNoResult result;
		public string message;
		public int externalError;

		public ElnoNoError(ElnoNoFunctionType func, ElnoNoResult ret, string msg, int ext)
		{
			functionType = func;
			result = ret;
			message = msg;
			externalError = ext;
		}
	};
	public struct ElnoNoCreateLobby
	{
		public string lobby;
		
		public ElnoNoCreateLobby(string id)
		{
			lobby = id;
		}
	};
	public struct ElnoNoDestroyLobby
	{
		public string lobby;
		
		public ElnoNoDestroyLobby(string id)
		{
			lobby = id;
		}
	};
	/// <summary>
	/// The constructor takes its arguments in a different order from the field declarations (id,
	/// max, title, password flag, metadata), so positional calls must follow the parameter list.
	/// </summary>
	public struct ElnoNoJoinLobby
	{
		public string title;
		public string lobby;
		public int maxUser;
		public bool isPasswordProtected;
		public ElnoNoMetadata[] lobbyDataArray;
		
		public ElnoNoJoinLobby(string id, int max, string tit, bool isPwd, ElnoNoMetadata[] metaData)
		{
			lobby = id;
			maxUser = max;
			lobbyDataArray = metaData;
			title = tit;
			isPasswordProtected = isPwd;
		}
	};
	/// <summary>
	/// Has the same shape as ElnoNoUpdateLobbyUser; the two differ only in which event delivers
	/// them.
	/// </summary>
	public struct ElnoNoUserJoin
	{
		public string lobby;
		public ulong UID;
		public string nickname;
		public ElnoNoAffiliation affiliation;
		public ElnoNoMetadata[] userDataArray;

		public ElnoNoUserJoin(string id, ulong uid, string nick, ElnoNoAffiliation affi, ElnoNoMetadata[] metaData)
		{
			lobby = id;
			UID = uid;
			nickname = nick;
			affiliation = affi;
			userDataArray = metaData;
		}
	};
	public struct ElnoNoLeaveLobby
	{
		public string lobby;
		
		public ElnoNoLeaveLobby(string id)
		{
			lobby = id;
		}
	};
	public struct ElnoNoUpdateLobbyUser
	{
		public string lobby;
		public ulong UID;
		public string nickname;
		public ElnoNoAffiliation affiliation;
		public ElnoNoMetadata[] userDataArray;

		public ElnoNoUpdateLobbyUser(string id, ulong uid, string nick, ElnoNoAffiliation affi, ElnoNoMetadata[] metaData)
		{
			lobby = id;
			UID = uid;
			nickname = nick;
			affiliation = affi;
			userDataArray = metaData;
		}
	};
	public struct ElnoNoUpdateLobbyData
	{
		public string lobby;
		public ElnoNoMetadata[] lobbyDataArray;

		public ElnoNoUpdateLobbyData(string id, ElnoNoMetadata[] metaData)
		{
			lobby = id;
			lobbyDataArray = metaData;
		}
	};
	public struct ElnoNoUserLeave
	{
		public string lobby;
		public ulong UID;
		public string nickname;
		
		public ElnoNoUserLeave(string id ,ulong uid, string nick)
		{
			lobby = id;
			UID = uid;
			nickname = nick;
		}
	};
	/// <summary>
	/// Send payloads name the recipient (toUID, toNickname), while the matching Recv payload below
	/// names the sender (fromUID, fromNickname).
	/// </summary>
	public struct ElnoNoSendLobbyMessage
	{
		public string lobby;
		public ulong toUID;
		public string toNickname;
		public string message;
		public string meta;

		public ElnoNoSendLobbyMessage(string id, ulong uid, string nick, string msg, string m)
		{
			lobby = id;
			toUID = uid;
			toNickname = nick;
			message = msg;
			meta = m;
		}
	};
	public struct ElnoNoRecvLobbyMessage
	{
		public string lobby;
		public ulong fromUID;
		public string fromNickname;
		public string message;
		public string meta;

		public ElnoNoRecvLobbyMessage(string id, ulong uid, string nick, string msg, string m)
		{
			lobby = id;
			fromUID = uid;
			fromNickname = nick;
			message = msg;
			meta = m;
		}
	};
	/// <summary>
	/// binarydata is a managed byte array held by reference, so copying the struct shares the same
	/// array rather than duplicating the bytes.
	/// </summary>
	public struct ElnoNoSendLobbyBinarydata
	{
		public string lobby;
		public ulong toUID;
		public string toNickname;
		public byte[] binarydata;
		public string meta;

		public ElnoNoSendLobbyBinarydata(string id, ulong uid, string nick, byte[] data, string m)
		{
			lobby = id;
			toUID = uid;
			toNickname = nick;
			binarydata = data;
			meta = m;
		}
	};
	public struct ElnoNoRecvLobbyBinarydata
	{
		public string lobby;
		public ulong fromUID;
		public string fromNickname;
		public byte[] binarydata;
		public string meta;

		public ElnoNoRecvLobbyBinarydata(string id, ulong uid, string nick, byte[] data, string m)
		{
			lobby = id;
			fromUID = uid;
			fromNickname = nick;
			binarydata = data;
			meta = m;
		}
	};
	/// <summary>
	/// lobbyDataArray holds ElnoNoLobby entries, unlike the metadata arrays used by the other lobby
	/// payloads.
	/// </summary>
	public struct ElnoNoRequestLobbyList
	{
		public Int64 pageOffset;
		public int pageCount;
		public ElnoNoLobby[] lobbyDataArray;

		public ElnoNoRequestLobbyList(Int64 offset, int count, ElnoNoLobby[] lobbys)
		{
			pageOffset = offset;
			pageCount = count;
			lobbyDataArray = lobbys;
		}
	};
	public struct ElnoNoStartGame
	{
		public string lobby;
		public string serverIP;
		public int serverPort;

		public ElnoNoStartGame(string id, string ip, int port)
		{
			lobby = id;
			serverIP = ip;
			serverPort = port;
		}
	};
	public struct ElnoNoEndGame
	{
		public string lobby;
		public string serverIP;
		public int serverPort;

		public ElnoNoEndGame(string id, string ip, int port)
		{
			lobby = id;
			serverIP = ip;
			serverPort = port;
		}
	};
	public struct ElnoNoGetLobbyUserList
	{
		public string lobby;
		public ElnoNoLobbyUser[] usersArray;

		public ElnoNoGetLobbyUserList(string id, ElnoNoLobbyUser[] users)
		{
			lobby = id;
			usersArray = users;
		}
	};
	public struct ElnoNoGetBanUserList
	{
		public string lobby;
		public ElnoNoLobbyUser[] usersArray;

		public ElnoNoGetBanUserList(string id, ElnoNoLobbyUser[] users)
		{
			lobby = id;
			usersArray = users;
		}
	};

	/// <summary>
	/// Despite the field name, the entries are ElnoNoLobbyInfo values, not bare id strings.
	/// </summary>
	public struct ElnoNoGetMyLobbyList
	{
		public ElnoNoLobbyInfo[] myLobbyIdList;
		public ElnoNoGetMyLobbyList(ElnoNoLobbyInfo[] lobbys)
		{
			myLobbyIdList = lobbys;
		}
	};
	/// <summary>
	/// Invitation payloads carry the lobby password alongside the lobby id, so the receiving side
	/// can call JoinLobby with both.
	/// </summary>
	public struct ElnoNoSendLobbyInvitation
	{
		public string lobby;
		public string password;
		public ulong toUID;
		public string toNickname;
		public string message;

		public ElnoNoSendLobbyInvitation(string id, string pwd, ulong uid, string nick, string msg)
		{
			lobby = id;
			password = pwd;
			toUID = uid;
			toNickname = nick;
			message = msg;
		}
	};
	public struct ElnoNoRecvLobbyInvitation
	{
		public string lobby;
		public string password;
		public ulong fromUID;
		public string fromNickname;
		public string message;

		public ElnoNoRecvLobbyInvitation(string id, string pwd, ulong uid, string nick, string msg)
		{
			lobby = id;
			password = pwd;
			fromUID = uid;
			fromNickname = nick;
			message = msg;
		}
	};
	public struct ElnoNoSendRejectLobbyInvitation
	{
		public string lobby;
		public ulong toUID;
		public string toNickname;

		public ElnoNoSendRejectLobbyInvitation(string id, ulong uid, string nick)
		{
			lobby = id;
			toUID = uid;
			toNickname = nick;
		}
	};
	public struct ElnoNoRecvRejectLobbyInvitation
	{
		public string lobby;
		public ulong fromUID;
		public string fromNickname;

		public ElnoNoRecvRejectLobbyInvitation(string id, ulong uid, string nick)
		{
			lobby = id;
			fromUID = uid;
			fromNickname = nick;
		}
	};
	public struct ElnoNoKickUser
	{
		public string lobby;
		public ulong toUID;
		public string toNickname;

		public ElnoNoKickUser(string id, ulong uid, string nick)
		{
			lobby = id;
			toUID = uid;
			toNickname = nick;
		}
	};
	public struct ElnoNoBanUser
	{
		public string lobby;
		public ulong toUID;
		public string toNickname;

		public ElnoNoBanUser(string id, ulong uid, string nick)
		{
			lobby = id;
			toUID = uid;
			toNickname = nick;
		}
	};
	public struct ElnoNoUnBanUser
	{
		public string lobby;
		public ulong toUID;
		public string toNickname;

		public ElnoNoUnBanUser(string id, ulong uid, string nick)
		{
			lobby = id;
			toUID = uid;
			toNickname = nick;
		}
	};
	public struct ElnoNoSetLobbyOwner
	{
		public string lobby;
		public ulong toUID;
		public string toNickname;

		public ElnoNoSetLobbyOwner(string id, ulong uid, string nick)
		{
			lobby = id;
			toUID = uid;
			toNickname = nick;
		}
	};
	public struct ElnoNoSetLobbyData
	{
		public string lobby;
		public string key;
		public string value;

		public ElnoNoSetLobbyData(string id, string k, string v)
		{
			lobby = id;
			key = k;
			value = v;
		}
	};
	public struct ElnoNoGetLobbyData
	{
		public string lobby;
		public ElnoNoMetadata[] lobbyDataArray;

		public ElnoNoGetLobbyData(string id, ElnoNoMetadata[] meta)
		{
			lobby = id;
			lobbyDataArray = meta;
		}
	};
	public struct ElnoNoSetLobbyUserdata
	{
		public string lobby;
		public string key;
		public string value;

		public ElnoNoSetLobbyUserdata(string id, string k, string v)
		{
			lobby = id;
			key = k;
			value = v;
		}
	};

	public struct ElnoNoGetMyFriendList
	{
		public ElnoNoFriendInfo[] friendArray;
		public ElnoNoGetMyFriendList(ElnoNoFriendInfo[] info)
		{
			friendArray = info;
		}
	};

	/// <summary>
	/// No lobby field: a status change is reported per user, identified by UID and nickname.
	/// </summary>
	public struct ElnoNoUserStatusChanged
	{
		public ulong UID;
		public string nickname;
		public ElnoNoUserStatus status;

		public ElnoNoUserStatusChanged(ulong userid, string nick, ElnoNoUserStatus st)
		{
			UID = userid;
			nickname = nick;
			status = st;
		}
	};
}
