/*
 * Public delegate fields, one per event, each taking an ElnoNoError and, except for EventConnect,
 * one more value. For EventDisconnect that value is a disconnect code; for every other event it is
 * a payload struct. The game assigns only the handlers it wants. The class keeps no state beyond
 * these fields and runs no code of its own.
 */
using System;

namespace Caldafen.PCSDK.NET.Matchmaking
{
	// The game's handlers, called from CaldafenMatchSDK.RunCallback(); a handler left null is skipped.
	public class ElnoNoCallback
	{
		/// <summary>
		/// Receives only the error. The connected user's UID is read from CaldafenMatchSDK.UID, as
		/// the tests do, not from this handler.
		/// </summary>
		public Action<ElnoNoError> EventConnect;
		/// <summary>
		/// Receives the disconnect code itself rather than a struct. LobbyTests expects UserRequest
		/// after a Disconnect call.
		/// </summary>
		public Action<ElnoNoError, ElnoNoDisconnectCode> EventDisconnect;
		public Action<ElnoNoError, ElnoNoCreateLobby> EventCreateLobby;
		/// <summary>
		/// Reaches every member of the destroyed lobby, not only the caller, as
		/// DestroyLobby_ReachesEveryMember_AndOnlyTheOwnerMay expects.
		/// </summary>
		public Action<ElnoNoError, ElnoNoDestroyLobby> EventDestroyLobby;
		public Action<ElnoNoError, ElnoNoJoinLobby> EventJoinLobby;
		public Action<ElnoNoError, ElnoNoUserJoin> EventUserJoin;
		public Action<ElnoNoError, ElnoNoUpdateLobbyUser> EventUpdateLobbyUser;
		public Action<ElnoNoError, ElnoNoUpdateLobbyData> EventUpdateLobbyData;
		public Action<ElnoNoError, ElnoNoLeaveLobby> EventLeaveLobby;
		public Action<ElnoNoError, ElnoNoUserLeave> EventUserLeave;
		public Action<ElnoNoError, ElnoNoSendLobbyMessage> EventSendLobbyMessage;
		public Action<ElnoNoError, ElnoNoRecvLobbyMessage> EventRecvLobbyMessage;
		public Action<ElnoNoError, ElnoNoSendLobbyBinarydata> EventSendLobbyBinarydata;
		public Action<ElnoNoError, ElnoNoRecvLobbyBinarydata> EventRecvLobbyBinarydata;
		public Action<ElnoNoError, ElnoNoSendLobbyInvitation> EventSendLobbyInvitation;
		public Action<ElnoNoError, ElnoNoRecvLobbyInvitation> EventRecvLobbyInvitation;
		public Action<ElnoNoError, ElnoNoSendRejectLobbyInvitation> EventSendRejectLobbyInvitation;
		public Action<ElnoNoError, ElnoNoRecvRejectLobbyInvitation> EventRecvRejectLobbyInvitation;
		public Action<ElnoNoError, ElnoNoRequestLobbyList> EventRequestLobbyList;
		public Action<ElnoNoError, ElnoNoGetLobbyUserList> EventGetLobbyUserList;
		public Action<ElnoNoError, ElnoNoGetBanUserList> EventGetBanUserList;
		public Action<ElnoNoError, ElnoNoGetMyLobbyList> EventGetMyLobbyList;
		public Action<ElnoNoError, ElnoNoKickUser> EventKickUser;
		public Action<ElnoNoError, ElnoNoBanUser> EventBanUser;
		public Action<ElnoNoError, ElnoNoUnBanUser> EventUnBanUser;
		public Action<ElnoNoError, ElnoNoSetLobbyOwner> EventSetLobbyOwner;
		public Action<ElnoNoError, ElnoNoSetLobbyData> EventSetLobbyData;
		public Action<ElnoNoError, ElnoNoGetLobbyData> EventGetLobbyData;
		public Action<ElnoNoError, ElnoNoSetLobbyUserdata> EventSetLobbyUserdata;
		public Action<ElnoNoError, ElnoNoStartGame> EventStartGame;
		public Action<ElnoNoError, ElnoNoEndGame> EventEndGame;
		public Action<ElnoNoError, ElnoNoGetMyFriendList> EventGetMyFriendList;
		/// <summary>
		/// Reports another user going Online or Offline. InLobbyTests picks out the one it wants by
		/// UID and status.
		/// </summary>
		public Action<ElnoNoError, ElnoNoUserStatusChanged> EventUserStatusChanged;
	}
}
