/*
 * xunit facts for what members do inside a lobby and between friends. The SDK user, named Alice,
 * acts through CaldafenMatchSDK and reads each reply with Next, which takes the event field name
 * and, for failures, the expected result. A Peer called Bob sends text commands and waits for
 * event lines that carry name=value fields. Most facts build a two-member lobby with Create and
 * Member, act from one side, and then check both the caller's reply and what the other member
 * receives.
 */
using System.Linq;
using System.Text;
using Caldafen.PCSDK.NET.Matchmaking;
using Xunit;
using static Caldafen.PCSDK.NET.Matchmaking.ElnoNoResult;

// What members do inside a lobby, and friends.
public class InLobbyTests : SdkTest
{
	[Fact]
	public void SendLobbyMsg_ReachesTheOtherMembers()
	{
		ulong uid = Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		// The snowman meta checks that non-ASCII text arrives intact on both sides.
		CaldafenMatchSDK.SendLobbyMsg(lobby, "hello there", "☃");
		ElnoNoSendLobbyMessage sent = Next<ElnoNoSendLobbyMessage>("EventSendLobbyMessage");
		// In the sender's own reply, toUID is 0 rather than any member's UID.
		Assert.Equal((lobby, 0UL, "hello there", "☃"), (sent.lobby, sent.toUID, sent.message, sent.meta));
		Assert.Contains($"lobby={lobby} fromUID={uid} fromNickname=Alice message=hello there meta=☃", bob.Wait("EventRecvLobbyMessage Success"));
	}

	[Fact]
	public void SendLobbyBinarydata_CarriesEveryByte()
	{
		ulong uid = Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		// Every byte, including 0 and 255, must come back unchanged in the sender's reply.
		byte[] data = { 0, 255, 37, 32, 10 };
		CaldafenMatchSDK.SendLobbyBinarydata(lobby, data, "raw");
		Assert.Equal(data, Next<ElnoNoSendLobbyBinarydata>("EventSendLobbyBinarydata").binarydata);
		bob.Wait($"EventRecvLobbyBinarydata Success lobby={lobby} fromUID={uid} fromNickname=Alice");
		// Bob's command sends the text abc. Alice's SDK receives it as its UTF-8 bytes, together
		// with Bob's UID and nickname.
		bob.Send($"SendLobbyBinarydata {lobby} abc meta");
		ElnoNoRecvLobbyBinarydata recv = Next<ElnoNoRecvLobbyBinarydata>("EventRecvLobbyBinarydata");
		Assert.Equal(("abc", bob.UID, "Bob", "meta"), (Encoding.UTF8.GetString(recv.binarydata), recv.fromUID, recv.fromNickname, recv.meta));
		// An empty payload is accepted and comes back as an empty array. Assert.Empty would throw
		// on null, so the array is not null.
		CaldafenMatchSDK.SendLobbyBinarydata(lobby, new byte[0], "");
		Assert.Empty(Next<ElnoNoSendLobbyBinarydata>("EventSendLobbyBinarydata").binarydata);
	}

	[Fact]
	public void StartGame_AndEndGame_ReachEveryMember()
	{
		Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		// The address and port are only relayed; nothing in the test connects to them.
		CaldafenMatchSDK.StartGame(lobby, "127.0.0.1", 9000);
		ElnoNoStartGame start = Next<ElnoNoStartGame>("EventStartGame");
		Assert.Equal((lobby, "127.0.0.1", 9000), (start.lobby, start.serverIP, start.serverPort));
		bob.Wait($"EventStartGame Success lobby={lobby} serverIP=127.0.0.1 serverPort=9000");
		CaldafenMatchSDK.EndGame(lobby, "127.0.0.1", 9001);
		// Using a different port, 9001, shows that EndGame reports its own values rather than
		// repeating StartGame's.
		Assert.Equal(9001, Next<ElnoNoEndGame>("EventEndGame").serverPort);
		bob.Wait($"EventEndGame Success lobby={lobby} serverIP=127.0.0.1 serverPort=9001");
	}

	[Fact]
	public void SetLobbyData_UpdatesEveryMember()
	{
		Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		CaldafenMatchSDK.SetLobbyData(lobby, "map", "desert");
		ElnoNoSetLobbyData set = Next<ElnoNoSetLobbyData>("EventSetLobbyData");
		Assert.Equal((lobby, "map", "desert"), (set.lobby, set.key, set.value));
		// After its SetLobbyData reply, the caller also gets an UpdateLobbyData carrying the whole
		// data list, which here holds one pair.
		Assert.Equal(new ElnoNoMetadata("map", "desert"), Next<ElnoNoUpdateLobbyData>("EventUpdateLobbyData").lobbyDataArray.Single());
		bob.Wait($"EventUpdateLobbyData Success lobby={lobby} lobbyDataArray=[map=desert]");
		// Setting map a second time replaces the value instead of adding another pair. That is why
		// Single still finds exactly one entry, now forest.
		CaldafenMatchSDK.SetLobbyData(lobby, "map", "forest");
		CaldafenMatchSDK.GetLobbyData(lobby);
		Assert.Equal(new ElnoNoMetadata("map", "forest"), Next<ElnoNoGetLobbyData>("EventGetLobbyData").lobbyDataArray.Single());
	}

	[Fact]
	public void SetLobbyUserdata_ShowsInTheMemberList()
	{
		ulong uid = Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		// Bob sets his own user data. Alice, as a fellow member, receives an UpdateLobbyUser
		// carrying Bob's UID and his single pair.
		bob.Send($"SetLobbyUserdata {lobby} team red").Wait($"EventSetLobbyUserdata Success lobby={lobby} key=team value=red");
		ElnoNoUpdateLobbyUser update = Next<ElnoNoUpdateLobbyUser>("EventUpdateLobbyUser");
		Assert.Equal((bob.UID, new ElnoNoMetadata("team", "red")), (update.UID, update.userDataArray.Single()));
		CaldafenMatchSDK.GetLobbyUserList(lobby);
		// Members are listed in joining order, creator first, with each user's data flattened to
		// key=value text. Alice set no data, so her entry is the empty string.
		Assert.Equal(new[] { (uid, "Alice", ElnoNoAffiliation.Owner, ""), (bob.UID, "Bob", ElnoNoAffiliation.Member, "team=red") },
			Next<ElnoNoGetLobbyUserList>("EventGetLobbyUserList").usersArray.Select(u =>
				(u.UID, u.nickname, u.affiliation, string.Join(",", u.userDataArray.Select(m => m.key + "=" + m.value)))));
	}

	[Fact]
	public void SetLobbyOwner_HandsTheLobbyOver()
	{
		ulong uid = Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		// 999999 matches no member of the lobby, so the call fails with UserNotFound.
		CaldafenMatchSDK.SetLobbyOwner(lobby, 999999);
		Next<ElnoNoSetLobbyOwner>("EventSetLobbyOwner", UserNotFound);
		CaldafenMatchSDK.SetLobbyOwner(lobby, bob.UID);
		ElnoNoSetLobbyOwner set = Next<ElnoNoSetLobbyOwner>("EventSetLobbyOwner");
		Assert.Equal((lobby, bob.UID, "Bob"), (set.lobby, set.toUID, set.toNickname));
		// Two updates arrive in this order: first the old owner, now a Member, then the new owner.
		ElnoNoUpdateLobbyUser old = Next<ElnoNoUpdateLobbyUser>("EventUpdateLobbyUser"), now = Next<ElnoNoUpdateLobbyUser>("EventUpdateLobbyUser");
		Assert.Equal((uid, ElnoNoAffiliation.Member, bob.UID, ElnoNoAffiliation.Owner), (old.UID, old.affiliation, now.UID, now.affiliation));
		bob.Wait($"EventUpdateLobbyUser Success lobby={lobby} UID={bob.UID} nickname=Bob affiliation=Owner");
	}

	[Fact]
	public void OwnerOnlyCalls_RefuseAMember()
	{
		Connect();
		Peer bob = Start();
		// Bob creates the lobby, so Alice joins as a plain member. Each owner-only call that
		// follows must come back NotOwner.
		string lobby = Peer.Field(bob.Send("CreateLobby Room \"\" 4").Wait("EventCreateLobby Success"), "lobby");
		CaldafenMatchSDK.JoinLobby(lobby, "");
		Next<ElnoNoJoinLobby>("EventJoinLobby");
		CaldafenMatchSDK.StartGame(lobby, "127.0.0.1", 9000);
		Next<ElnoNoStartGame>("EventStartGame", NotOwner);
		CaldafenMatchSDK.SetLobbyData(lobby, "map", "desert");
		Next<ElnoNoSetLobbyData>("EventSetLobbyData", NotOwner);
		// Even naming Alice herself as the new owner is refused with NotOwner.
		CaldafenMatchSDK.SetLobbyOwner(lobby, CaldafenMatchSDK.UID);
		Next<ElnoNoSetLobbyOwner>("EventSetLobbyOwner", NotOwner);
		CaldafenMatchSDK.KickUser(lobby, bob.UID);
		Next<ElnoNoKickUser>("EventKickUser", NotOwner);
		// Both users are still listed, so the refused KickUser changed nothing.
		CaldafenMatchSDK.GetLobbyUserList(lobby);
		Assert.Equal(2, Next<ElnoNoGetLobbyUserList>("EventGetLobbyUserList").usersArray.Length);
	}

	[Fact]
	public void Invitations_ReachTheInvitedUser()
	{
		ulong uid = Connect();
		// The lobby has a password, and the invitation carries it to both the sender and the
		// invitee.
		string lobby = Create("Room", "secret");
		Peer bob = Start();
		CaldafenMatchSDK.SendLobbyInvitation(lobby, bob.UID, "come");
		ElnoNoSendLobbyInvitation sent = Next<ElnoNoSendLobbyInvitation>("EventSendLobbyInvitation");
		Assert.Equal((lobby, "secret", bob.UID, "Bob"), (sent.lobby, sent.password, sent.toUID, sent.toNickname));
		bob.Wait($"EventRecvLobbyInvitation Success lobby={lobby} password=secret fromUID={uid} fromNickname=Alice message=come");
		// Bob rejects using Alice's UID. Alice then gets RecvRejectLobbyInvitation naming Bob as
		// the sender.
		bob.Send($"SendRejectLobbyInvitation {lobby} {uid}").Wait("EventSendRejectLobbyInvitation Success");
		ElnoNoRecvRejectLobbyInvitation reject = Next<ElnoNoRecvRejectLobbyInvitation>("EventRecvRejectLobbyInvitation");
		Assert.Equal((lobby, bob.UID, "Bob"), (reject.lobby, reject.fromUID, reject.fromNickname));
	}

	[Fact]
	public void Invitations_ToAUserNotConnected_FindNoOne()
	{
		Connect();
		string lobby = Create();
		Peer bob = Start();
		// Bob disconnects first, so both invitation calls find no online user with his UID.
		bob.Send("Disconnect").Wait("EventDisconnect Success");
		CaldafenMatchSDK.SendLobbyInvitation(lobby, bob.UID, "come");
		Next<ElnoNoSendLobbyInvitation>("EventSendLobbyInvitation", UserNotFound);
		CaldafenMatchSDK.SendRejectLobbyInvitation(lobby, bob.UID);
		Next<ElnoNoSendRejectLobbyInvitation>("EventSendRejectLobbyInvitation", UserNotFound);
	}

	[Fact]
	public void KickUser_PutsTheMemberOut()
	{
		Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		CaldafenMatchSDK.KickUser(lobby, bob.UID);
		Assert.Equal(bob.UID, Next<ElnoNoKickUser>("EventKickUser").toUID);
		bob.Wait($"EventKickUser Success lobby={lobby} toUID={bob.UID} toNickname=Bob");
		CaldafenMatchSDK.GetLobbyUserList(lobby);
		Assert.Single(Next<ElnoNoGetLobbyUserList>("EventGetLobbyUserList").usersArray);
		// Kicking Bob a second time fails with UserNotFound because he is no longer a member.
		CaldafenMatchSDK.KickUser(lobby, bob.UID);
		Next<ElnoNoKickUser>("EventKickUser", UserNotFound);
	}

	[Fact]
	public void BanUser_KeepsTheUserOut_UntilUnBanned()
	{
		Connect();
		string lobby = Create();
		Peer bob = Member(lobby);
		CaldafenMatchSDK.BanUser(lobby, bob.UID);
		Assert.Equal(bob.UID, Next<ElnoNoBanUser>("EventBanUser").toUID);
		bob.Wait($"EventBanUser Success lobby={lobby} toUID={bob.UID}");
		// While banned, Bob's JoinLobby is refused with the Banned result.
		bob.Send($"JoinLobby {lobby} \"\"").Wait("EventJoinLobby Banned");
		CaldafenMatchSDK.GetLobbyBanUserList(lobby);
		Assert.Equal(bob.UID, Next<ElnoNoGetBanUserList>("EventGetBanUserList").usersArray.Single().UID);
		CaldafenMatchSDK.UnBanUser(lobby, bob.UID);
		Assert.Equal(bob.UID, Next<ElnoNoUnBanUser>("EventUnBanUser").toUID);
		bob.Send($"JoinLobby {lobby} \"\"").Wait("EventJoinLobby Success");
		// Bob is no longer banned, so a second UnBanUser fails with UserNotFound.
		CaldafenMatchSDK.UnBanUser(lobby, bob.UID);
		Next<ElnoNoUnBanUser>("EventUnBanUser", UserNotFound);
	}

	[Fact]
	public void Friends_AreEveryUserSeen_OnlineOrOffline()
	{
		Connect();
		Peer bob = Start();
		// The match picks Bob's change to Online out of any status events that arrive.
		Next<ElnoNoUserStatusChanged>("EventUserStatusChanged", match: s => s.UID == bob.UID && s.status == ElnoNoUserStatus.Online);
		CaldafenMatchSDK.GetMyFriendList();
		// Single with a predicate finds Bob, whatever other users the friend list holds.
		ElnoNoFriendInfo friend = Next<ElnoNoGetMyFriendList>("EventGetMyFriendList").friendArray.Single(f => f.UID == bob.UID);
		Assert.Equal(("Bob", ElnoNoUserStatus.Online), (friend.nickname, friend.status));
		// After disconnecting, Bob stays in the friend list, now shown as Offline.
		bob.Send("Disconnect");
		Next<ElnoNoUserStatusChanged>("EventUserStatusChanged", match: s => s.UID == bob.UID && s.status == ElnoNoUserStatus.Offline);
		CaldafenMatchSDK.GetMyFriendList();
		Assert.Equal(ElnoNoUserStatus.Offline, Next<ElnoNoGetMyFriendList>("EventGetMyFriendList").friendArray.Single(f => f.UID == bob.UID).status);
	}
}
