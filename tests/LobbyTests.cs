/*
 * Facts for the SDK's lobby lifecycle, driven through CaldafenMatchSDK by the test user. Each fact
 * checks the events that Next returns, with a Peer playing a second user where another side is
 * needed. Facts that search or random-match use a fresh Guid tag so that lobbies made elsewhere
 * can't match. The last fact shows that calls made without connecting are answered with
 * NotConnected events.
 */
using System;
using System.Linq;
using Caldafen.PCSDK.NET.Matchmaking;
using Xunit;

// Initialize, connect, create, join, quick match, leave, destroy, search, my lobbies.
public class LobbyTests : SdkTest
{
	[Fact]
	public void Initialize_KeepsTheLogLevel()
	{
		// UnInitialize comes first so that Initialize actually runs again. A LogLevel set in
		// between must survive that call.
		CaldafenMatchSDK.UnInitialize();
		CaldafenMatchSDK.LogLevel = 3;
		Assert.True(CaldafenMatchSDK.Initialize());
		Assert.Equal(3, CaldafenMatchSDK.LogLevel);
	}

	[Fact]
	public void Connect_ThenDisconnect()
	{
		ulong uid = Connect("Alice");
		Assert.Equal(ElnoNoConnectionState.Connected, CaldafenMatchSDK.GetConnectionState());
		Assert.NotEqual(0UL, uid);
		Assert.Equal("Alice", CaldafenMatchSDK.Nickname);
		CaldafenMatchSDK.Disconnect();
		// Here Next returns the disconnect code itself, because EventDisconnect passes an enum
		// rather than a struct.
		Assert.Equal(ElnoNoDisconnectCode.UserRequest, Next<ElnoNoDisconnectCode>("EventDisconnect"));
		Assert.Equal(ElnoNoConnectionState.Disconnected, CaldafenMatchSDK.GetConnectionState());
	}

	[Fact]
	public void CreateLobby_JoinsItsCreatorAsOwner()
	{
		Connect();
		// Creating a lobby also joins it: EventCreateLobby is followed by an EventJoinLobby for
		// the same id. The non-empty password makes isPasswordProtected true.
		CaldafenMatchSDK.CreateLobby("Room", "secret", 4);
		string lobby = Next<ElnoNoCreateLobby>("EventCreateLobby").lobby;
		ElnoNoJoinLobby join = Next<ElnoNoJoinLobby>("EventJoinLobby");
		Assert.Equal((lobby, "Room", 4, true), (join.lobby, join.title, join.maxUser, join.isPasswordProtected));
	}

	[Fact]
	public void JoinLobby_TellsTheOthers()
	{
		ulong uid = Connect("Alice");
		Peer bob = Start();
		string lobby = Peer.Field(bob.Send("CreateLobby Room secret 4").Wait("EventCreateLobby Success"), "lobby");
		CaldafenMatchSDK.JoinLobby(lobby, "secret");
		ElnoNoJoinLobby join = Next<ElnoNoJoinLobby>("EventJoinLobby");
		Assert.Equal((lobby, "Room", true), (join.lobby, join.title, join.isPasswordProtected));
		string userJoin = bob.Wait("EventUserJoin Success");
		// Bob's event line carries Alice's UID as text, so it is compared with uid.ToString().
		Assert.Equal((lobby, uid.ToString(), "Alice"), (Peer.Field(userJoin, "lobby"), Peer.Field(userJoin, "UID"), Peer.Field(userJoin, "nickname")));
	}

	[Fact]
	public void JoinLobby_RefusesAWrongPasswordAFullLobbyAndAnUnknownOne()
	{
		Connect();
		Peer bob = Start();
		string locked = Peer.Field(bob.Send("CreateLobby Room secret 4").Wait("EventCreateLobby Success"), "lobby");
		// A lobby with a maximum of 1 user is full with its creator alone, so Alice's join fails
		// with LobbyFull.
		string full = Peer.Field(bob.Send("CreateLobby Duel \"\" 1").Wait("EventCreateLobby Success"), "lobby");
		CaldafenMatchSDK.JoinLobby(locked, "wrong");
		Assert.Equal(locked, Next<ElnoNoJoinLobby>("EventJoinLobby", ElnoNoResult.WrongPassword).lobby);
		CaldafenMatchSDK.JoinLobby(full, "");
		Next<ElnoNoJoinLobby>("EventJoinLobby", ElnoNoResult.LobbyFull);
		CaldafenMatchSDK.JoinLobby("nowhere", "");
		Next<ElnoNoJoinLobby>("EventJoinLobby", ElnoNoResult.LobbyNotFound);
		// None of the three failed joins left Alice in any lobby.
		CaldafenMatchSDK.GetMyLobbyList();
		Assert.Empty(Next<ElnoNoGetMyLobbyList>("EventGetMyLobbyList").myLobbyIdList);
	}

	[Fact]
	public void JoinRandomLobby_JoinsAMatchingLobbyOrCreatesOne()
	{
		string tag = Guid.NewGuid().ToString("N");
		Connect();
		Peer bob = Start();
		// No lobby has this new tag yet, so Bob's random join creates one and he receives
		// EventCreateLobby.
		string lobby = Peer.Field(bob.Send("JoinRandomLobby mode=duel,tag=" + tag + " 2").Wait("EventCreateLobby Success"), "lobby");
		// Alice asks for mode solo, which Bob's lobby (mode duel) does not match, so her random
		// join creates a different lobby.
		CaldafenMatchSDK.JoinRandomLobby(new[] { new ElnoNoMetadata("tag", tag), new ElnoNoMetadata("mode", "solo") }, 2);
		Assert.NotEqual(lobby, Next<ElnoNoCreateLobby>("EventCreateLobby").lobby);
		Next<ElnoNoJoinLobby>("EventJoinLobby");
		// Asking for the tag alone matches Bob's lobby. Its data, including mode=duel, comes back
		// in the join event.
		CaldafenMatchSDK.JoinRandomLobby(new[] { new ElnoNoMetadata("tag", tag) }, 2);
		ElnoNoJoinLobby join = Next<ElnoNoJoinLobby>("EventJoinLobby");
		Assert.Equal(lobby, join.lobby);
		Assert.Contains(new ElnoNoMetadata("mode", "duel"), join.lobbyDataArray);
	}

	[Fact]
	public void LeaveLobby_HandsItToTheMemberWhoJoinedFirst()
	{
		Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		CaldafenMatchSDK.LeaveLobby(lobby);
		Assert.Equal(lobby, Next<ElnoNoLeaveLobby>("EventLeaveLobby").lobby);
		// Bob first sees Alice leave, then, as the only member left, is made Owner.
		Assert.Equal(CaldafenMatchSDK.UID.ToString(), Peer.Field(bob.Wait("EventUserLeave Success"), "UID"));
		string update = bob.Wait("EventUpdateLobbyUser Success");
		Assert.Equal((bob.UID.ToString(), "Owner"), (Peer.Field(update, "UID"), Peer.Field(update, "affiliation")));
		// A second LeaveLobby fails with NotInLobby.
		CaldafenMatchSDK.LeaveLobby(lobby);
		Next<ElnoNoLeaveLobby>("EventLeaveLobby", ElnoNoResult.NotInLobby);
	}

	[Fact]
	public void DestroyLobby_ReachesEveryMember_AndOnlyTheOwnerMay()
	{
		Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		// Bob, a plain member, is refused with NotOwner before Alice destroys the lobby.
		bob.Send("DestroyLobby " + lobby).Wait("EventDestroyLobby NotOwner");
		CaldafenMatchSDK.DestroyLobby(lobby);
		Assert.Equal(lobby, Next<ElnoNoDestroyLobby>("EventDestroyLobby").lobby);
		bob.Wait("EventDestroyLobby Success lobby=" + lobby);
		// Once destroyed, the id no longer names a lobby, so joining it fails with LobbyNotFound.
		CaldafenMatchSDK.JoinLobby(lobby, "");
		Next<ElnoNoJoinLobby>("EventJoinLobby", ElnoNoResult.LobbyNotFound);
	}

	[Fact]
	public void RequestLobbyList_MeetsEveryFilter_InPages()
	{
		string tag = Guid.NewGuid().ToString("N");
		Connect();
		// Each rank differs, so no earlier lobby matches and every call creates a new one, in the
		// order 5, 12, abc.
		foreach (string rank in new[] { "5", "12", "abc" })
		{
			CaldafenMatchSDK.JoinRandomLobby(new[] { new ElnoNoMetadata("tag", tag), new ElnoNoMetadata("rank", rank) }, 4);
			Next<ElnoNoCreateLobby>("EventCreateLobby");
		}
		// Always filters on the tag, then adds one rank filter per argument. A lobby must pass
		// every filter, and the ranks come back in creation order.
		string[] Ranks(long offset, int count, params (string value, ElnoNoComparisonType comparison)[] filters)
		{
			CaldafenMatchSDK.AddRequestLobbyListFilter("tag", tag, ElnoNoComparisonType.Equal);
			foreach (var filter in filters)
				CaldafenMatchSDK.AddRequestLobbyListFilter("rank", filter.value, filter.comparison);
			CaldafenMatchSDK.RequestLobbyList(offset, count);
			return Next<ElnoNoRequestLobbyList>("EventRequestLobbyList").lobbyDataArray.Select(l => l.metaData.Single(m => m.key == "rank").value).ToArray();
		}
		Assert.Equal(new[] { "5", "12", "abc" }, Ranks(0, 10));
		// Offset 1 skips the first lobby and count 1 takes just one, which leaves 12.
		Assert.Equal(new[] { "12" }, Ranks(1, 1));
		// Numbers compare by value: 5 is below 10 and 12 is not. abc is not below 10 either.
		Assert.Equal(new[] { "5" }, Ranks(0, 10, ("10", ElnoNoComparisonType.Less)));
		// 12 passes Greater than 5 by value, and abc passes as well.
		Assert.Equal(new[] { "12", "abc" }, Ranks(0, 10, ("5", ElnoNoComparisonType.Greater)));
		// Both filters apply, so only values from 5 to 12 pass, and abc fails LessOrEqual 12.
		Assert.Equal(new[] { "5", "12" }, Ranks(0, 10, ("5", ElnoNoComparisonType.GreaterOrEqual), ("12", ElnoNoComparisonType.LessOrEqual)));
		// Only 12 is dropped; abc is not equal to 12 and stays.
		Assert.Equal(new[] { "5", "abc" }, Ranks(0, 10, ("12", ElnoNoComparisonType.NotEqual)));
		Assert.Equal(new[] { "abc" }, Ranks(0, 10, ("abc", ElnoNoComparisonType.Equal)));
	}

	[Fact]
	public void GetMyLobbyList_ListsTheLobbiesJoined()
	{
		Connect();
		// Both lobbies are listed, in creation order.
		string first = Create(), second = Create();
		CaldafenMatchSDK.GetMyLobbyList();
		Assert.Equal(new[] { first, second }, Next<ElnoNoGetMyLobbyList>("EventGetMyLobbyList").myLobbyIdList.Select(l => l.lobby));
	}

	[Fact]
	public void CallsBeforeConnecting_AnswerNotConnected()
	{
		// Without Connect, each call is answered by its event with NotConnected instead of
		// throwing, and the state stays Disconnected.
		CaldafenMatchSDK.CreateLobby("Room", "", 4);
		Next<ElnoNoCreateLobby>("EventCreateLobby", ElnoNoResult.NotConnected);
		CaldafenMatchSDK.AddRequestLobbyListFilter("tag", "x", ElnoNoComparisonType.Equal);
		CaldafenMatchSDK.RequestLobbyList(0, 10);
		Next<ElnoNoRequestLobbyList>("EventRequestLobbyList", ElnoNoResult.NotConnected);
		Assert.Equal(ElnoNoConnectionState.Disconnected, CaldafenMatchSDK.GetConnectionState());
	}
}
