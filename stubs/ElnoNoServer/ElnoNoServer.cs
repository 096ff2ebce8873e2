// Stand-in for the ElnoNo matchmaking server, which can't be had here. It listens on the host:port that
// ELNONO_SERVER gives (default 127.0.0.1:7777) for the stand-in native library (stubs/ElnoNo), and keeps its users
// and lobbies in memory. A call is one line: its ElnoNoFunctionType number, then its arguments; an event is one line:
// its name, function type, result, message, then its fields. Fields are separated by spaces and percent-encoded UTF-8,
// an array is its count followed by its fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Caldafen.PCSDK.NET.Matchmaking;
using static Caldafen.PCSDK.NET.Matchmaking.ElnoNoResult;
using FT = Caldafen.PCSDK.NET.Matchmaking.ElnoNoFunctionType;

public class ElnoNoServer
{
	class User
	{
		public ulong UID;
		public string Nickname;
		public bool Online;
		public StreamWriter Out;
	}

	class Member
	{
		public User User;
		public List<string[]> Data = new List<string[]>();
	}

	class Lobby
	{
		public string Id, Title, Password;
		public int MaxUser;
		public long CreateAt;
		public User Owner;
		public List<Member> Members = new List<Member>();
		public List<string[]> Data = new List<string[]>();
		public List<User> Banned = new List<User>();
	}

	// A field sent as it came: binary data stays percent-encoded.
	record Raw(string Text);

	readonly List<User> users = new List<User>();
	readonly List<Lobby> lobbies = new List<Lobby>();
	int lobbyCount;

	static public void Main()
	{
		string setting = Environment.GetEnvironmentVariable("ELNONO_SERVER");
		TcpListener listener = Listen(string.IsNullOrEmpty(setting) ? "127.0.0.1:7777" : setting);
		Console.WriteLine("ElnoNo stand-in server listening on " + listener.LocalEndpoint);
		Thread.Sleep(Timeout.Infinite);
	}

	// Starts a server on host:port (port 0: a free one) and serves each connection on a thread of its own.
	static public TcpListener Listen(string hostPort)
	{
		int colon = hostPort.LastIndexOf(':');
		string host = hostPort[..colon];
		var listener = new TcpListener(IPAddress.TryParse(host, out IPAddress address) ? address : Dns.GetHostAddresses(host)[0], int.Parse(hostPort[(colon + 1)..]));
		var server = new ElnoNoServer();
		listener.Start();
		new Thread(() => {
			while (true) {
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
			}
		}) { IsBackground = true }.Start();
		return listener;
	}

	void Serve(TcpClient client)
	{
		var utf8 = new UTF8Encoding(false);
		var user = new User { Out = new StreamWriter(client.GetStream(), utf8) { AutoFlush = true, NewLine = "\n" } };
		var reader = new StreamReader(client.GetStream(), utf8);
		try {
			for (string line; (line = reader.ReadLine()) != null;)
				lock (this)
					if (!Handle(user, line.Split(' ')))
						break;
		}
		catch (IOException) {
		}
		lock (this)
			if (user.Online)
				Drop(user, FT.Disconnect);
		client.Close();
	}

	static IEnumerable<string> Fields(object value)
	{
		switch (value) {
		case string text: return new[] { Uri.EscapeDataString(text) };
		case Raw raw: return new[] { raw.Text };
		case bool flag: return new[] { flag ? "1" : "0" };
		case Enum number: return new[] { Convert.ToInt64(number).ToString() };
		case Array fields: return fields.Cast<object>().SelectMany(Fields);
		case IList array: return new[] { array.Count.ToString() }.Concat(array.Cast<object>().SelectMany(Fields));
		default: return new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
		}
	}

	// Sends an event; an object[] or string[] stands for a struct's fields, a List for an array.
	static void Send(User to, string name, FT type, ElnoNoResult result, params object[] fields)
	{
		try {
			to.Out.WriteLine(string.Join(" ", new object[] { name, type, result, result.ToString() }.Concat(fields).SelectMany(Fields)));
		}
		catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
		}
	}

	// Sends a failure to the caller alone and returns true; false on Success.
	static bool Fails(User user, ElnoNoResult result, string name, FT type, params object[] ids)
	{
		if (result != Success)
			Send(user, name, type, result, ids);
		return result != Success;
	}

	static ElnoNoAffiliation Affiliation(Lobby lobby, Member member)
	{
		return lobby.Owner == member.User ? ElnoNoAffiliation.Owner : ElnoNoAffiliation.Member;
	}

	static object[] Entry(Lobby lobby, Member member)
	{
		return new object[] { member.User.UID, member.User.Nickname, Affiliation(lobby, member), member.Data };
	}

	static void Put(List<string[]> data, string key, string value)
	{
		data.RemoveAll(kv => kv[0] == key);
		data.Add(new[] { key, value });
	}

	static int Compare(string a, string b)
	{
		NumberStyles number = NumberStyles.Float;
		if (double.TryParse(a, number, CultureInfo.InvariantCulture, out double x) && double.TryParse(b, number, CultureInfo.InvariantCulture, out double y))
			return x.CompareTo(y);
		return string.CompareOrdinal(a, b);
	}

	static bool Meets(int c, ElnoNoComparisonType comparison)
	{
		switch (comparison) {
		case ElnoNoComparisonType.Equal: return c == 0;
		case ElnoNoComparisonType.NotEqual: return c != 0;
		case ElnoNoComparisonType.Less: return c < 0;
		case ElnoNoComparisonType.LessOrEqual: return c <= 0;
		case ElnoNoComparisonType.Greater: return c > 0;
		default: return c >= 0;
		}
	}

	void Create(User user, FT type, string title, string password, int maxUser, List<string[]> data)
	{
		var lobby = new Lobby {
			Id = "L" + ++lobbyCount, Title = title, Password = password, MaxUser = maxUser, Owner = user,
			CreateAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Data = data
		};
		lobbies.Add(lobby);
		Send(user, "CreateLobby", type, Success, lobby.Id);
		Join(user, lobby, type);
	}

	// Adds the user, unless a member already, and tells the others.
	void Join(User user, Lobby lobby, FT type)
	{
		if (lobby.Members.All(m => m.User != user)) {
			var member = new Member { User = user };
			lobby.Members.Add(member);
			foreach (Member other in lobby.Members.Where(m => m != member))
				Send(other.User, "UserJoin", type, Success, lobby.Id, Entry(lobby, member));
		}
		Send(user, "JoinLobby", type, Success, lobby.Title, lobby.Id, lobby.MaxUser, lobby.Password != "", lobby.Data);
	}

	// Takes a member out; an owner's lobby goes to the member who joined first, an empty lobby is removed.
	void Remove(Lobby lobby, Member member, FT type)
	{
		lobby.Members.Remove(member);
		if (lobby.Members.Count == 0)
			lobbies.Remove(lobby);
		else if (lobby.Owner == member.User) {
			lobby.Owner = lobby.Members[0].User;
			foreach (Member other in lobby.Members)
				Send(other.User, "UpdateLobbyUser", type, Success, lobby.Id, Entry(lobby, lobby.Members[0]));
		}
	}

	void Leave(User user, Lobby lobby, FT type)
	{
		Send(user, "LeaveLobby", type, Success, lobby.Id);
		foreach (Member other in lobby.Members.Where(m => m.User != user))
			Send(other.User, "UserLeave", type, Success, lobby.Id, user.UID, user.Nickname);
		Remove(lobby, lobby.Members.First(m => m.User == user), type);
	}

	void Drop(User user, FT type)
	{
		foreach (Lobby lobby in lobbies.Where(l => l.Members.Any(m => m.User == user)).ToList())
			Leave(user, lobby, type);
		user.Online = false;
		foreach (User other in users.Where(u => u.Online))
			Send(other, "UserStatusChanged", type, Success, user.UID, user.Nickname, ElnoNoUserStatus.Offline);
	}

	// Runs one call; false when the connection is to close.
	bool Handle(User user, string[] f)
	{
		var type = (FT)int.Parse(f[0]);
		string Text(int i) => i < f.Length ? Uri.UnescapeDataString(f[i]) : "";
		ulong Number(int i) => i < f.Length && ulong.TryParse(f[i], out ulong n) ? n : 0;
		string id = Text(1);
		Lobby lobby = lobbies.FirstOrDefault(l => l.Id == id);
		Member me = lobby?.Members.FirstOrDefault(m => m.User == user);
		// The failure of a call on the lobby it names: not found, caller not in it, caller not its owner.
		ElnoNoResult Check(bool member, bool owner) =>
			lobby == null ? LobbyNotFound : member && me == null ? NotInLobby : owner && lobby.Owner != user ? NotOwner : Success;
		switch (type) {
		case FT.Connect:
			user.UID = (ulong)users.Count + 1;
			user.Nickname = Text(1);
			user.Online = true;
			foreach (User other in users.Where(u => u.Online))
				Send(other, "UserStatusChanged", type, Success, user.UID, user.Nickname, ElnoNoUserStatus.Online);
			users.Add(user);
			Send(user, "Connect", type, Success, user.UID);
			break;
		case FT.Disconnect:
			Drop(user, type);
			Send(user, "Disconnect", type, Success, ElnoNoDisconnectCode.UserRequest);
			return false;
		case FT.CreateLobby:
			Create(user, type, Text(1), Text(2), (int)Number(3), new List<string[]>());
			break;
		case FT.JoinLobby: {
			ElnoNoResult result = lobby == null ? LobbyNotFound : lobby.Banned.Contains(user) ? Banned
				: lobby.Password != Text(2) ? WrongPassword : me == null && lobby.Members.Count >= lobby.MaxUser ? LobbyFull : Success;
			if (!Fails(user, result, "JoinLobby", type, "", id))
				Join(user, lobby, type);
			break;
		}
		case FT.JoinRandomLobby: {
			int count = (int)Number(1), maxUser = (int)Number(2 + 2 * count);
			List<string[]> data = Enumerable.Range(0, count).Select(i => new[] { Text(2 + 2 * i), Text(3 + 2 * i) }).ToList();
			Lobby found = lobbies.FirstOrDefault(l => l.Password == "" && l.Members.Count < l.MaxUser && l.MaxUser == maxUser
				&& l.Members.All(m => m.User != user) && !l.Banned.Contains(user)
				&& data.All(kv => l.Data.Any(d => d[0] == kv[0] && d[1] == kv[1])));
			if (found != null)
				Join(user, found, type);
			else
				Create(user, type, "", "", maxUser, data);
			break;
		}
		case FT.LeaveLobby:
			if (!Fails(user, me == null ? NotInLobby : Success, "LeaveLobby", type, id))
				Leave(user, lobby, type);
			break;
		case FT.DestroyLobby:
			if (Fails(user, Check(true, true), "DestroyLobby", type, id))
				break;
			foreach (Member member in lobby.Members)
				Send(member.User, "DestroyLobby", type, Success, id);
			lobbies.Remove(lobby);
			break;
		case FT.RequestLobbyList: {
			long offset = long.Parse(f[1]);
			int count = int.Parse(f[2]), filters = int.Parse(f[3]);
			IEnumerable<Lobby> found = lobbies;
			for (int i = 0; i < filters; i++) {
				string key = Text(4 + 3 * i), value = Text(5 + 3 * i);
				var comparison = (ElnoNoComparisonType)Number(6 + 3 * i);
				found = found.Where(l => l.Data.Any(d => d[0] == key && Meets(Compare(d[1], value), comparison))).ToList();
			}
			Send(user, "RequestLobbyList", type, Success, offset, count, found.Skip((int)offset).Take(count).Select(l =>
				new object[] { l.Title, l.Members.Count, l.MaxUser, l.CreateAt, l.Id, l.Password != "", l.Data }).ToList());
			break;
		}
		case FT.GetMyLobbyList:
			Send(user, "GetMyLobbyList", type, Success, lobbies.Where(l => l.Members.Any(m => m.User == user)).Select(l => l.Id).ToList());
			break;
		case FT.SendLobbyMsg:
		case FT.SendLobbyBinarydata: {
			string kind = type == FT.SendLobbyMsg ? "LobbyMessage" : "LobbyBinarydata";
			object body = type == FT.SendLobbyMsg ? Text(2) : new Raw(f.Length > 2 ? f[2] : "");
			if (Fails(user, Check(true, false), "Send" + kind, type, id))
				break;
			Send(user, "Send" + kind, type, Success, id, 0UL, "", body, Text(3));
			foreach (Member other in lobby.Members.Where(m => m != me))
				Send(other.User, "Recv" + kind, type, Success, id, user.UID, user.Nickname, body, Text(3));
			break;
		}
		case FT.StartGame:
		case FT.EndGame:
			if (Fails(user, Check(true, true), type.ToString(), type, id))
				break;
			foreach (Member member in lobby.Members)
				Send(member.User, type.ToString(), type, Success, id, Text(2), (int)Number(3));
			break;
		case FT.SetLobbyData:
			if (Fails(user, Check(true, true), "SetLobbyData", type, id, Text(2), Text(3)))
				break;
			Put(lobby.Data, Text(2), Text(3));
			Send(user, "SetLobbyData", type, Success, id, Text(2), Text(3));
			foreach (Member member in lobby.Members)
				Send(member.User, "UpdateLobbyData", type, Success, id, lobby.Data);
			break;
		case FT.GetLobbyData:
			if (!Fails(user, Check(false, false), "GetLobbyData", type, id))
				Send(user, "GetLobbyData", type, Success, id, lobby.Data);
			break;
		case FT.SetLobbyUserdata:
			if (Fails(user, Check(true, false), "SetLobbyUserdata", type, id, Text(2), Text(3)))
				break;
			Put(me.Data, Text(2), Text(3));
			Send(user, "SetLobbyUserdata", type, Success, id, Text(2), Text(3));
			foreach (Member member in lobby.Members)
				Send(member.User, "UpdateLobbyUser", type, Success, id, Entry(lobby, me));
			break;
		case FT.GetLobbyUserList:
			if (!Fails(user, Check(false, false), "GetLobbyUserList", type, id))
				Send(user, "GetLobbyUserList", type, Success, id, lobby.Members.Select(m => Entry(lobby, m)).ToList());
			break;
		case FT.GetLobbyBanUserList:
			if (!Fails(user, Check(false, false), "GetBanUserList", type, id))
				Send(user, "GetBanUserList", type, Success, id,
					lobby.Banned.Select(u => new object[] { u.UID, u.Nickname, ElnoNoAffiliation.Member, new List<string[]>() }).ToList());
			break;
		case FT.SetLobbyOwner:
		case FT.KickUser:
		case FT.BanUser:
		case FT.UnBanUser: {
			ulong uid = Number(2);
			Member target = lobby?.Members.FirstOrDefault(m => m.User.UID == uid);
			User banned = lobby?.Banned.FirstOrDefault(u => u.UID == uid);
			ElnoNoResult result = Check(true, true);
			if (result == Success && (type == FT.UnBanUser ? banned == null : target == null))
				result = UserNotFound;
			if (Fails(user, result, type.ToString(), type, id, uid))
				break;
			if (type == FT.SetLobbyOwner) {
				lobby.Owner = target.User;
				Send(user, "SetLobbyOwner", type, Success, id, uid, target.User.Nickname);
				foreach (Member member in lobby.Members) {
					Send(member.User, "UpdateLobbyUser", type, Success, id, Entry(lobby, me));
					Send(member.User, "UpdateLobbyUser", type, Success, id, Entry(lobby, target));
				}
			}
			else if (type == FT.UnBanUser) {
				lobby.Banned.Remove(banned);
				Send(user, "UnBanUser", type, Success, id, uid, banned.Nickname);
			}
			else {
				foreach (Member member in lobby.Members)
					Send(member.User, type.ToString(), type, Success, id, uid, target.User.Nickname);
				if (type == FT.BanUser)
					lobby.Banned.Add(target.User);
				Remove(lobby, target, type);
			}
			break;
		}
		case FT.SendLobbyInvitation: {
			User to = users.FirstOrDefault(u => u.Online && u.UID == Number(2));
			if (Fails(user, me == null ? NotInLobby : to == null ? UserNotFound : Success, "SendLobbyInvitation", type, id, "", Number(2)))
				break;
			Send(user, "SendLobbyInvitation", type, Success, id, lobby.Password, to.UID, to.Nickname, Text(3));
			Send(to, "RecvLobbyInvitation", type, Success, id, lobby.Password, user.UID, user.Nickname, Text(3));
			break;
		}
		case FT.SendRejectLobbyInvitation: {
			User to = users.FirstOrDefault(u => u.Online && u.UID == Number(2));
			if (Fails(user, to == null ? UserNotFound : Success, "SendRejectLobbyInvitation", type, id, Number(2)))
				break;
			Send(user, "SendRejectLobbyInvitation", type, Success, id, to.UID, to.Nickname);
			Send(to, "RecvRejectLobbyInvitation", type, Success, id, user.UID, user.Nickname);
			break;
		}
		case FT.GetMyFriendList:
			Send(user, "GetMyFriendList", type, Success, users.Where(u => u != user).Select(u =>
				new object[] { u.UID, u.Nickname, "", u.Online ? ElnoNoUserStatus.Online : ElnoNoUserStatus.Offline }).ToList());
			break;
		}
		return true;
	}
}
