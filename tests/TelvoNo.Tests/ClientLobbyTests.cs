/*
 * Runs ClientLobby objects against a ServerLobby that the constructor starts on a free loopback
 * port, so each test has its own server. SignIn connects a lobby whose MakeGame builds a
 * RecordingGame. OpenGame has one lobby create a game that the other joins. Replies arrive on
 * connection threads, so every check polls a condition with Until, and the shared lists are
 * synchronized.
 */
using System;
using System.Collections;
using System.Threading;
using TelvoNo.Net;
using TelvoNo.Net.Games;
using Xunit;

namespace TelvoNo.Tests
{
	delegate bool Condition();

	/// <summary>
	/// Two ClientLobby objects against a real ServerLobby on loopback.
	/// </summary>
	public class ClientLobbyTests
	{
		/// <summary>
		/// A game that writes down what its lobby hands it.
		/// </summary>
		class RecordingGame : BaseGame
		{
			/// <summary>
			/// Synchronized because the lobby's reading thread adds entries while the test thread
			/// checks them.
			/// </summary>
			public ArrayList Log = ArrayList.Synchronized(new ArrayList());

			public RecordingGame(ClientLobbyProxy lobby, GameInfo gi) : base(lobby, gi)
			{
			}

			public override bool ProcessGameCode(ClientLobbyProxy lobby, uint code, ByteBuilder data, ref int datapos)
			{
				// Reads the first parameter from a copy of datapos, so the base method still
				// starts at the unread data. Entries look like 7272E005 "x", or the bare code when
				// no data follows.
				int pos = datapos;
				Log.Add(code.ToString("X8") + (pos < data.Length ? " " + ByteBuilder.FormatParameter(data.GetParameter(ref pos)) : ""));
				return base.ProcessGameCode(lobby, code, data, ref datapos);
			}

			public override void ProcessGameChat(int member, string msg, int scope)
			{
				Log.Add("chat " + member + " " + msg);
			}

			public override void StartGame()
			{
				Log.Add("start");
			}
		}

		int port = TestClient.FreePort();
		ServerLobby server;
		ArrayList messages = ArrayList.Synchronized(new ArrayList());

		public ClientLobbyTests()
		{
			server = new ServerLobby(port);
		}

		internal static void Until(Condition done)
		{
			// Checks every 20 ms and throws after 10 seconds, so a lost message fails the test
			// instead of hanging it.
			DateTime end = DateTime.Now.AddSeconds(10);
			while (!done())
			{
				if (DateTime.Now > end)
					throw new Exception("Timed out");
				Thread.Sleep(20);
			}
		}

		ClientLobby SignIn(string name)
		{
			ClientLobby l = new ClientLobby();
			l.MakeGame = delegate(ClientLobby lobby, GameInfo gi) { return new RecordingGame(lobby.Proxy, gi); };
			// Entries start with the lobby's name so a test can tell whose message it was.
			l.Message += delegate(ClientLobby lobby, uint code, string text) { messages.Add(name + " " + text); };
			l.Connect("127.0.0.1", port, name, "pw");
			// Waits for Me to be set, which the tests take as sign-in being done.
			Until(delegate { return l.Me != null; });
			return l;
		}

		static RecordingGame GameOf(ClientLobby l, int id)
		{
			return l.GameObjects[id] as RecordingGame;
		}

		int OpenGame(ClientLobby a, ClientLobby b)
		{
			a.CreateGame(4, "http://x/Test", "1.0", "table", "");
			Until(delegate { return a.GameObjects.Count == 1; });
			int id = 0;
			foreach (int k in a.GameObjects.Keys)
				id = k;
			b.JoinGame(id, "");
			// Waits for both sides: bob holding his game object and alice seeing him in the game.
			Until(delegate { return GameOf(b, id) != null && a.MemberInGame(b.MyID, id); });
			return id;
		}

		[Fact]
		public void BothSignInAndSeeEachOther()
		{
			ClientLobby a = SignIn("alice");
			ClientLobby b = SignIn("bob");
			Until(delegate { return a.Member(b.MyID) != null; });
			Assert.Equal("alice", b.Member(a.MyID).DisplayName);
			Assert.Same(a.Me, a.Proxy.Me);
		}

		[Fact]
		public void RefusedSignInIsReported()
		{
			// The handler refuses every name and sets the text the client is sent.
			server.UserJoined = delegate(ServerLobby l, MemberInfo m, string pw, ref string msg) { msg = "Banned"; return false; };
			ClientLobby a = new ClientLobby();
			a.Message += delegate(ClientLobby lobby, uint code, string text) { messages.Add(code.ToString("X8") + " " + text); };
			a.Connect("127.0.0.1", port, "mallory", "");
			Until(delegate { return messages.Contains("7272FFFF Banned"); });
			Assert.Equal(-1, a.MyID);
		}

		[Fact]
		public void GamesGetDataChatStartAndLeave()
		{
			ClientLobby a = SignIn("alice");
			ClientLobby b = SignIn("bob");
			int id = OpenGame(a, b);
			RecordingGame ga = GameOf(a, id), gb = GameOf(b, id);
			Assert.True(ga.OwnsGame);
			Assert.False(gb.OwnsGame);
			Assert.Equal(new int[] { a.MyID, b.MyID }, gb.Game.Players);

			ga.SetData("x", 5, false, 1);
			Until(delegate { return ga.Log.Contains("7272E005 \"x\"") && gb.Log.Contains("7272E005 \"x\""); });

			b.DoChat(2, "hi", id);
			Until(delegate { return ga.Log.Contains("chat " + b.MyID + " hi") && gb.Log.Contains("chat " + b.MyID + " hi"); });

			ga.RequestStartGame();
			Until(delegate { return gb.Log.Contains("7272A002"); });
			// Bob answers the 7272A002 request with flag 1. His flag sits at index 1 because
			// Players lists alice first.
			b.SendMessage(0x72723002, TestClient.Build(b.MyID, id, 1u), 0);
			Until(delegate { return ga.Game.PlayerFlags[1] == 1; });
			// A second request then starts both games.
			ga.RequestStartGame();
			Until(delegate { return ga.Log.Contains("start") && gb.Log.Contains("start"); });

			gb.SendToGameOwner(0x1234, ClientInfo.IntToBytes(9), 1);
			// The owner's first parameter is bob's id rather than the 9 he sent, so the owner
			// learns who sent it.
			Until(delegate { return ga.Log.Contains("00001234 " + b.MyID); });

			b.LeaveGame(id);
			// Alice still has the game with only herself in it; when she leaves too, it goes from
			// both lobbies' lists.
			Until(delegate { return b.GameObjects.Count == 0 && a.games[id] != null && ((GameInfo)a.games[id]).Players.Length == 1; });
			a.LeaveGame(id);
			Until(delegate { return a.GameObjects.Count == 0 && a.games.Count == 0 && b.games.Count == 0; });
		}

		[Fact]
		public void ChatScopesAndRoutingByLeadingGameID()
		{
			ClientLobby a = SignIn("alice");
			ClientLobby b = SignIn("bob");
			ArrayList chat = ArrayList.Synchronized(new ArrayList());
			b.Chat += delegate(ClientLobby l, int scope, int from, string text, int to) { chat.Add(scope + " " + text); };
			int id = OpenGame(a, b);

			// Scope 1 goes to everyone and scope 3 to the id given, here bob; the handler records
			// scope and text.
			a.DoChat(1, "hello all", 0);
			a.DoChat(3, "psst", b.MyID);
			Until(delegate { return chat.Contains("1 hello all") && chat.Contains("3 psst"); });
			a.DoChat(1, "/nothing", 0);
			Until(delegate { return messages.Contains("alice Unknown command /nothing."); });

			// A game broadcast reaches the game past its leading id; one for an unknown game is dropped.
			a.SendMessage(0x72720002, TestClient.Build(0x5555u, 999, "stray"), 0);
			// The stray message goes out first on the same connection, so its absence is checked
			// once the later payload has arrived.
			a.SendMessage(0x72720003, TestClient.Build(0x4444u, id, "payload"), 0);
			Until(delegate { return GameOf(b, id).Log.Contains("00004444 \"payload\""); });
			Assert.False(GameOf(b, id).Log.Contains("00005555 \"stray\""));
		}

		[Fact]
		public void RefusedJoinIsReported()
		{
			ClientLobby a = SignIn("alice");
			ClientLobby b = SignIn("bob");
			a.CreateGame(4, "http://x/Test", "1.0", "locked", "secret");
			Until(delegate { return a.GameObjects.Count == 1; });
			int id = 0;
			foreach (int k in a.GameObjects.Keys)
				id = k;
			Until(delegate { return b.games[id] != null; });
			// A game made with a password shows flag 1 to other members.
			Assert.Equal(1u, ((GameInfo)b.games[id]).Flags);
			b.JoinGame(id, "guess");
			Until(delegate { return messages.Contains("bob " + Strings.GameLocked); });
			Assert.Empty(b.GameObjects);
		}
	}
}
