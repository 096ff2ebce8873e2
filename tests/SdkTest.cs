using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Caldafen.PCSDK.NET.Matchmaking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// This test process is one user of the SDK, against a stand-in server on a free port; a second user is the example
// program, run as a child process fed its commands.
public abstract class SdkTest : IDisposable
{
	/// <summary>
	/// Static, so one server serves every test in the process; port 0 lets the OS choose a free
	/// port.
	/// </summary>
	static readonly string Server = "localhost:" + ((IPEndPoint)ElnoNoServer.Listen("localhost:0").LocalEndpoint).Port;
	readonly List<(string name, object[] args)> events = new List<(string, object[])>();
	readonly List<Peer> peers = new List<Peer>();

	[DllImport("libc")]
	static extern int setenv(string name, string value, int overwrite);

	protected SdkTest()
	{
		// Set through libc so the process environment itself changes, not only the .NET copy;
		// overwrite 1 replaces any earlier value.
		setenv("ELNONO_SERVER", Server, 1);
		Example.Listen((name, args) => events.Add((name, args)));
		Assert.True(CaldafenMatchSDK.Initialize());
	}

	public void Dispose()
	{
		CaldafenMatchSDK.UnInitialize();
		peers.ForEach(p => p.Dispose());
	}

	// Runs callbacks until the event comes (one that matches, if given), takes it and checks its result.
	protected T Next<T>(string name, ElnoNoResult result = ElnoNoResult.Success, Func<T, bool> match = null)
	{
		// Polls every 5 ms and gives up after 10 seconds.
		for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 10; Thread.Sleep(5))
		{
			CaldafenMatchSDK.RunCallback();
			// The payload is the last argument and the first is the ElnoNoError; events that don't
			// match stay queued for later calls.
			int i = events.FindIndex(e => e.name == name && (match == null || match((T)e.args[e.args.Length - 1])));
			if (i < 0)
				continue;
			object[] args = events[i].args;
			events.RemoveAt(i);
			Assert.Equal(result, ((ElnoNoError)args[0]).result);
			return (T)args[args.Length - 1];
		}
		throw new TimeoutException(name);
	}

	protected ulong Connect(string nickname = "Alice")
	{
		CaldafenMatchSDK.Connect(nickname);
		Next<ElnoNoError>("EventConnect");
		return CaldafenMatchSDK.UID;
	}

	protected string Create(string title = "Room", string password = "", int maxUser = 4)
	{
		CaldafenMatchSDK.CreateLobby(title, password, maxUser);
		string lobby = Next<ElnoNoCreateLobby>("EventCreateLobby").lobby;
		Next<ElnoNoJoinLobby>("EventJoinLobby");
		return lobby;
	}

	// Starts the example as a connected user.
	protected Peer Start(string nickname = "Bob")
	{
		var peer = new Peer(Server);
		peers.Add(peer);
		peer.Send("Connect " + nickname);
		peer.Wait("EventConnect Success");
		// Substring(5) drops the "UID: " prefix, so "UID: 42" parses as 42.
		peer.UID = ulong.Parse(peer.Send("UID").Wait("UID: ").Substring(5));
		return peer;
	}

	// Starts the example, connected and in the lobby; this user sees it join.
	protected Peer Member(string lobby)
	{
		Peer peer = Start();
		peer.Send("JoinLobby " + lobby + " \"\"").Wait("EventJoinLobby Success");
		Next<ElnoNoUserJoin>("EventUserJoin");
		return peer;
	}

	protected class Peer : IDisposable
	{
		readonly Process process;
		readonly BlockingCollection<string> lines = new BlockingCollection<string>();
		public ulong UID;

		public Peer(string server)
		{
			var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll")) {
				RedirectStandardInput = true, RedirectStandardOutput = true };
			start.Environment["ELNONO_SERVER"] = server;
			process = Process.Start(start);
			// Null Data marks the end of the output stream, so it is not queued.
			process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
			process.BeginOutputReadLine();
		}

		public Peer Send(string line)
		{
			process.StandardInput.WriteLine(line);
			return this;
		}

		// The next printed line that starts with the text; those before it are passed over.
		public string Wait(string start)
		{
			// Each line gets up to 10 seconds to arrive.
			while (lines.TryTake(out string line, 10000))
				if (line.StartsWith(start))
					return line;
			throw new TimeoutException(start);
		}

		static public string Field(string line, string name)
		{
			// The value runs up to a space, ']' or '}', so "lobby=abc}" gives "abc"; with no match
			// the result is empty.
			return Regex.Match(line, "\\b" + name + "=([^ \\]}]*)").Groups[1].Value;
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
		}
	}
}
