/*
 * Enums and plain structs that matchmaking calls and events pass around. The enums cover
 * connection state, call kinds, results, filter comparisons, member roles and friend status. The
 * structs hold lobby, member, friend and key/value records. Each struct only stores what its
 * constructor is given, so an array passed in is kept as the same reference, not copied.
 */
using System;

namespace Caldafen.PCSDK.NET.Matchmaking
{
	public enum ElnoNoConnectionState
	{
		Disconnected,
		Connecting,
		Connected
	};

	public enum ElnoNoDisconnectCode
	{
		UserRequest,
		ConnectionLost
	};

	// The call that caused an event; the native library and its server use the same numbers.
	public enum ElnoNoFunctionType
	{
		Connect,
		Disconnect,
		CreateLobby,
		JoinLobby,
		JoinRandomLobby,
		LeaveLobby,
		DestroyLobby,
		RequestLobbyList,
		GetMyLobbyList,
		SendLobbyMsg,
		SendLobbyBinarydata,
		StartGame,
		EndGame,
		SetLobbyData,
		GetLobbyData,
		SetLobbyUserdata,
		GetLobbyUserList,
		SetLobbyOwner,
		SendLobbyInvitation,
		SendRejectLobbyInvitation,
		KickUser,
		BanUser,
		UnBanUser,
		GetLobbyBanUserList,
		GetMyFriendList
	};

	public enum ElnoNoResult
	{
		/// <summary>
		/// Success is 0, the default value of the enum, so a result left unset reads as Success.
		/// </summary>
		Success,
		NotConnected,
		LobbyNotFound,
		Banned,
		WrongPassword,
		LobbyFull,
		NotInLobby,
		NotOwner,
		UserNotFound
	};

	/// <summary>
	/// Applied as the lobby's value compared with the filter's value. For example, Less with a
	/// filter value of 10 keeps a lobby whose rank is 5, as
	/// RequestLobbyList_MeetsEveryFilter_InPages shows.
	/// </summary>
	public enum ElnoNoComparisonType
	{
		Equal,
		NotEqual,
		Less,
		LessOrEqual,
		Greater,
		GreaterOrEqual
	};

	public enum ElnoNoAffiliation
	{
		Member,
		Owner
	};

	public enum ElnoNoUserStatus
	{
		Offline,
		Online
	};

	/// <summary>
	/// As a struct of two strings it compares equal field by field. This is what lets the tests use
	/// Assert.Equal, Contains and Single on it directly.
	/// </summary>
	public struct ElnoNoMetadata
	{
		public string key;
		public string value;

		public ElnoNoMetadata(string k, string v)
		{
			key = k;
			value = v;
		}
	};
	public struct ElnoNoLobbyInfo
	{
		public string lobby;

		public ElnoNoLobbyInfo(string id)
		{
			lobby = id;
		}
	};
	public struct ElnoNoLobby
	{
		public string title;
		public int currentUsers;
		public int maxUsers;
		public Int64 createAt;
		public string lobby;
		public bool isPasswordProtected;
		/// <summary>
		/// The lobby's key/value data. LobbyTests reads a rank out of it for each lobby found.
		/// </summary>
		public ElnoNoMetadata[] metaData;

		public ElnoNoLobby(string tit, int current, int max, Int64 create, string id, bool isPwd, ElnoNoMetadata[] meta)
		{
			title = tit;
			currentUsers = current;
			maxUsers = max;
			createAt = create;
			lobby = id;
			isPasswordProtected = isPwd;
			metaData = meta;
		}
	};
	public struct ElnoNoLobbyUser
	{
		public ulong UID;
		public string nickname;
		public ElnoNoAffiliation affiliation;
		/// <summary>
		/// The member's own key/value pairs. A member who set none, such as the lobby creator in
		/// SetLobbyUserdata_ShowsInTheMemberList, has an empty array.
		/// </summary>
		public ElnoNoMetadata[] userDataArray;

		public ElnoNoLobbyUser(ulong uid, string nick, ElnoNoAffiliation affi, ElnoNoMetadata[] metaData)
		{
			UID = uid;
			nickname = nick;
			affiliation = affi;
			userDataArray = metaData;
		}
	};
	public struct ElnoNoFriendInfo
	{
		public ulong UID;
		public string nickname;
		public string profile;
		public ElnoNoUserStatus status;

		public ElnoNoFriendInfo(ulong uid, string nick, string prof, ElnoNoUserStatus st)
		{
			UID = uid;
			nickname = nick;
			profile = prof;
			status = st;
		}
	};
}
