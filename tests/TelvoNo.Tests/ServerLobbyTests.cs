/*
 * Tests ServerLobby over real loopback connections. Each test gets a new lobby on a free port, and
 * TestClient objects sign in, send coded messages and wait for replies by code. The helpers
 * Create, Join and Players wrap the common steps: making a game, having its creator accept a
 * joiner, and reading the player list from GAME_INFO. Tests set the lobby's hooks (UserJoined,
 * ProcessCommand, AdminCommand, FindGameType) to check that the server calls them. The assembly
 * attribute turns off parallel runs, so tests in this assembly run one at a time.
 */
using System;
using System.Net.Sockets;
using System.Text;
using TelvoNo.Net;
using TelvoNo.Net.Games;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvoNo.Tests
{
	/// <summary>
	/// ServerLobby over real loopback connections made with ClientInfo.
	/// </summary>
	public class ServerLobbyTests
	{
		/// <summary>
		/// These are the message codes used on the wire. TestClient.Wait matches replies against
		/// them exactly, so a wrong value shows up as a five-second timeout rather than a wrong
		/// answer.
		/// </summary>
		internal const uint LOGIN = 0x72720000, PASS_TO_MEMBER = 0x72720001, BROADCAST = 0x72720002, GAME_BROADCAST = 0x72720003,
			PASS_TO_GAME = 0x72720004, FIND_GAME_TYPE = 0x72721001, ADMIN = 0x72722001, CREATE_GAME = 0x72723001,
			CHANGE_MEMBER_FLAGS = 0x72723002, JOIN_REQUEST_RESPONSE = 0x72723006, CHALLENGE = 0x72726000, GAME_TYPE_INFO = 0x72727000,
			MEMBER_INFO = 0x72729000, LEAVE_SERVER = 0x72729001, SERVER_LOGIN = 0x72729002, JOIN_RESPONSE = 0x72729004,
			GAME_INFO = 0x7272A000, GAME_ERROR = 0x7272AFFF, CHAT = 0x7272B001, SET_GAME_TYPE_DATA = 0x7272C000,
			GAME_TYPE_DATA = 0x7272C001, CLOSE_GAME = 0x7272E001, JOIN_GAME = 0x7272E002, LEAVE_GAME = 0x7272E003,
			START_GAME = 0x7272E004, SET_GAME_DATA = 0x7272E005, GAME_DATA = 0x7272E006, SYSTEM = 0x7272FFFD,
			WARNING = 0x7272FFFE, ERROR = 0x7272FFFF;

		/// <summary>
		/// xunit builds a new instance for each test, so each test gets its own port and its own
		/// lobby.
		/// </summary>
		int port = TestClient.FreePort();
		ServerLobby lobby;

		public ServerLobbyTests()
		{
			lobby = new ServerLobby(port);
		}

		/// <summary>
		/// Creates a game and gives its ID.
		/// </summary>
		static int Create(TestClient c, int max, string pass)
		{
			// The fifth parameter is 1 when a password is given and 0 otherwise. Every game is
			// named table, which later replies such as "You left table." rely on.
			c.Send(CREATE_GAME, max, "http://x/Test", "1.0", pass.Length > 0 ? 1 : 0, "table", pass);
			int pos = 0;
			// The first parameter of the first queued GAME_INFO is taken as the new game's ID.
			return TestClient.Int(c.Wait(GAME_INFO), ref pos);
		}

		/// <summary>
		/// Players of the next GAME_INFO that has this many.
		/// </summary>
		static int[] Players(TestClient c, int count)
		{
			// GAME_INFO is sent again as players change, so replies with a different player count
			// are skipped until one with count players arrives. Wait throws after five seconds if
			// none comes.
			while (true)
			{
				ByteBuilder b = c.Wait(GAME_INFO);
				int pos = 0;
				// The player list is the eighth parameter, so the first seven are skipped.
				for (int i = 0; i < 7; i++)
					b.GetParameter(ref pos);
				byte[] bytes = b.GetParameter(ref pos).content;
				// IDs are packed as 4-byte ints, so the length divided by 4 gives the player
				// count; for example, 8 bytes means 2 players.
				if (bytes.Length / 4 != count)
					continue;
				int[] ids = new int[count];
				for (int i = 0; i < count; i++)
					ids[i] = ClientInfo.GetInt(bytes, i * 4, 4);
				return ids;
			}
		}

		/// <summary>
		/// joiner asks to join; creator answers yes.
		/// </summary>
		static void Join(TestClient creator, TestClient joiner, int game)
		{
			// The 7 is the request ID. The creator's JOIN_GAME carries it back, and the final
			// answer must echo it.
			joiner.Send(JOIN_GAME, game, 7, "");
			ByteBuilder ask = creator.Wait(JOIN_GAME);
			int pos = 0;
			int reqid = TestClient.Int(ask, ref pos), mem = TestClient.Int(ask, ref pos);
			Assert.Equal(7, reqid);
			Assert.Equal(joiner.ID, mem);
			// A 1 accepts the request. The joiner then gets JOIN_RESPONSE with the creator's ID,
			// the request ID and 1, in that order.
			creator.Send(JOIN_REQUEST_RESPONSE, mem, reqid, game, 1, "welcome");
			ByteBuilder answer = joiner.Wait(JOIN_RESPONSE);
			pos = 0;
			Assert.Equal(creator.ID, TestClient.Int(answer, ref pos));
			Assert.Equal(7, TestClient.Int(answer, ref pos));
			Assert.Equal(1, TestClient.Int(answer, ref pos));
		}

		[Fact]
		public void SignInGivesAnIdAboveZeroAndHostCanRefuse()
		{
			TestClient a = TestClient.SignIn(port, "alice");
			Assert.True(a.ID > 0);

			// The hook approves only the password pw, and it sets the message that a refused
			// client gets back.
			lobby.UserJoined = delegate(ServerLobby l, MemberInfo m, string pw, ref string msg) { msg = "no " + m.Username; return pw == "pw"; };
			TestClient b = new TestClient(port);
			b.Wait(CHALLENGE);
			b.Send(LOGIN, "bob", "wrong");
			// A refusal comes back as a fresh CHALLENGE carrying the hook's message and then 1,
			// and no member exists for that connection.
			ByteBuilder retry = b.Wait(CHALLENGE);
			int pos = 0;
			Assert.Equal("no bob", TestClient.Str(retry, ref pos));
			Assert.Equal(1, TestClient.Int(retry, ref pos));
			Assert.Null(lobby.Member(b.Connection.ID));
		}

		[Fact]
		public void DuplicateNameClosesTheOldConnection()
		{
			TestClient a = TestClient.SignIn(port, "alice");
			// Signing in again as alice sends a warning to the first connection, then closes it,
			// and gives the new one a higher ID.
			TestClient a2 = TestClient.SignIn(port, "alice");
			Assert.Contains("alice", a.WaitText(WARNING));
			Assert.True(a.WaitClosed());
			Assert.True(a2.ID > a.ID);
		}

		[Fact]
		public void MembersAndGamesReachEveryone()
		{
			TestClient a = TestClient.SignIn(port, "alice");
			int game = Create(a, 4, "");
			TestClient b = TestClient.SignIn(port, "bob");
			int pos = 0;
			// Wait takes the first message with a code, so this checks the order: bob first hears
			// about himself, then about alice, then about the game created before he came.
			Assert.Equal(b.ID, TestClient.Int(b.Wait(MEMBER_INFO), ref pos));
			pos = 0;
			Assert.Equal(a.ID, TestClient.Int(b.Wait(MEMBER_INFO), ref pos));
			pos = 0;
			Assert.Equal(game, TestClient.Int(b.Wait(GAME_INFO), ref pos));
			pos = 0;
			// alice's first MEMBER_INFO is about herself, so it is skipped before checking that
			// bob's arrives.
			TestClient.Int(a.Wait(MEMBER_INFO), ref pos);
			pos = 0;
			Assert.Equal(b.ID, TestClient.Int(a.Wait(MEMBER_INFO), ref pos));

			// Closing bob's connection makes the server send LEAVE_SERVER with his ID to alice.
			b.Connection.Close();
			pos = 0;
			Assert.Equal(b.ID, TestClient.Int(a.Wait(LEAVE_SERVER), ref pos));
		}

		[Fact]
		public void JoinAndLeaveAGame()
		{
			TestClient a = TestClient.SignIn(port, "alice");
			TestClient b = TestClient.SignIn(port, "bob");
			int game = Create(a, 4, "");
			Join(a, b, game);
			// The creator is listed first, then the joiner.
			Assert.Equal(new int[] { a.ID, b.ID }, Players(a, 2));

			// One who joins a game under way is told it has started; the creator is not told again.
			a.Send(START_GAME, game, 0);
			// alice's own START_GAME is taken off the queue here, so the Gets check below can only
			// see a second one.
			a.Wait(START_GAME);
			TestClient c = TestClient.SignIn(port, "carol");
			Join(a, c, game);
			c.Wait(START_GAME);
			Assert.False(a.Gets(START_GAME));
			c.Send(LEAVE_GAME, game);
			c.Wait(LEAVE_GAME);

			// When the creator leaves, the game passes to bob rather than closing. When the last
			// player leaves, CLOSE_GAME goes out and the game is removed from lobby.games.
			a.Send(LEAVE_GAME, game);
			ByteBuilder left = a.Wait(LEAVE_GAME);
			int pos = 0;
			Assert.Equal(game, TestClient.Int(left, ref pos));
			Assert.Equal("You left table.", TestClient.Str(left, ref pos));
			Assert.Equal(b.ID, ((GameInfo)lobby.games[game]).CreatorID);
			b.Send(LEAVE_GAME, game);
			pos = 0;
			Assert.Equal(game, TestClient.Int(b.Wait(CLOSE_GAME), ref pos));
			Assert.False(lobby.games.ContainsKey(game));
		}

		[Fact]
		public void ChatInEachScopeAndCommands()
		{
			TestClient a = TestClient.SignIn(port, "alice");
			TestClient b = TestClient.SignIn(port, "bob");
			TestClient c = TestClient.SignIn(port, "carol");
			int game = Create(a, 4, "");
			Join(a, b, game);

			// The second int is the chat scope. As the recipients below show, 1 reaches everyone,
			// 2 reaches one game and 3 reaches one member, while 9 gives an ERROR naming Chat
			// Scope.
			a.Send(CHAT, 1, 0, "hello all", 0);
			Assert.Equal("hello all", ChatText(c.Wait(CHAT)));
			// bob's copy of the message to everyone is taken off the queue; otherwise the
			// game-scope Wait below would return it.
			b.Wait(CHAT);
			a.Send(CHAT, 2, game, "hello table", game);
			Assert.Equal("hello table", ChatText(b.Wait(CHAT)));
			// carol is not in the game, so a game-scope message must not reach her.
			Assert.False(c.Gets(CHAT));
			a.Send(CHAT, 3, c.ID, "psst", c.ID);
			Assert.Equal("psst", ChatText(c.Wait(CHAT)));
			a.Send(CHAT, 9, 0, "what", 0);
			Assert.Contains("Chat Scope", a.WaitText(ERROR));

			// Text starting with / is handled as a command. With no handler set, the reply is an
			// unknown-command SYSTEM message.
			a.Send(CHAT, 1, 0, "/who", 0);
			Assert.Equal("Unknown command /who.", a.WaitText(SYSTEM));
			// The handler gets the command word and the rest of the text separately. Returning
			// true with result set sends that result back as SYSTEM.
			lobby.ProcessCommand += delegate(ServerLobby l, MemberInfo m, int to, string command, string text, ref string result) { result = command + " " + text; return true; };
			a.Send(CHAT, 1, 0, "/who is here", 0);
			Assert.Equal("/who is here", a.WaitText(SYSTEM));
		}

		/// <summary>
		/// Skips the first two parameters and returns the third, which is the chat text.
		/// </summary>
		static string ChatText(ByteBuilder b)
		{
			int pos = 0;
			b.GetParameter(ref pos);
			b.GetParameter(ref pos);
			return TestClient.Str(b, ref pos);
		}

		[Fact]
		public void RelaysToMemberOwnerAndBroadcasts()
		{
			TestClient a = TestClient.SignIn(port, "alice");
			TestClient b = TestClient.SignIn(port, "bob");
			int game = Create(a, 4, "");
			Join(a, b, game);

			// PASS_TO_MEMBER carries the code to deliver, the target member, the game and the
			// payload. bob receives it under 0x1234 as the game followed by the payload.
			a.Send(PASS_TO_MEMBER, 0x1234, b.ID, game, "x");
			int pos = 0;
			ByteBuilder got = b.Wait(0x1234);
			Assert.Equal(game, TestClient.Int(got, ref pos));
			Assert.Equal("x", TestClient.Str(got, ref pos));

			// PASS_TO_GAME is delivered to alice, the creator, with the sender's ID placed after
			// the game ID.
			b.Send(PASS_TO_GAME, 0x1235, game, 3);
			pos = 0;
			got = a.Wait(0x1235);
			Assert.Equal(new int[] { game, b.ID, 3 }, new int[] { TestClient.Int(got, ref pos), TestClient.Int(got, ref pos), TestClient.Int(got, ref pos) });

			b.Send(GAME_BROADCAST, 0x1236, game, "g");
			pos = 0;
			Assert.Equal(game, TestClient.Int(a.Wait(0x1236), ref pos));
			// A game broadcast also reaches its sender.
			Assert.True(b.Gets(0x1236));

			a.Send(BROADCAST, 0x1237, "all");
			Assert.Equal("all", b.WaitText(0x1237));
			// With custom broadcasts turned off, the same send comes back to the sender as an
			// ERROR carrying NoCustomBroadcasts.
			lobby.AllowCustomBroadcasts = false;
			a.Send(BROADCAST, 0x1237, "all");
			Assert.Equal(Strings.NoCustomBroadcasts, a.WaitText(ERROR));
		}

		[Fact]
		public void GameDataAndGameTypeData()
		{
			TestClient a = TestClient.SignIn(port, "alice");
			TestClient b = TestClient.SignIn(port, "bob");
			int game = Create(a, 4, "");
			Join(a, b, game);

			// Game data is set by name and value. Other players get SET_GAME_DATA, and asking for
			// GAME_DATA by name returns the game, the name and the value.
			a.Send(SET_GAME_DATA, game, "state", 2);
			b.Wait(SET_GAME_DATA);
			b.Send(GAME_DATA, game, "state");
			ByteBuilder got = b.Wait(GAME_DATA);
			int pos = 0;
			Assert.Equal(game, TestClient.Int(got, ref pos));
			Assert.Equal("state", TestClient.Str(got, ref pos));
			Assert.Equal(2, TestClient.Int(got, ref pos));

			// bob is not the creator, so his write is refused with an error.
			b.Send(SET_GAME_DATA, game, "state", 3);
			Assert.Contains("no right to modify", b.WaitText(ERROR));

			// The GAME_TYPE_DATA reply is read as the game, the name, and then the value set here.
			a.Send(SET_GAME_TYPE_DATA, game, 1u, "best", "alice");
			pos = 0;
			got = b.Wait(SET_GAME_TYPE_DATA);
			Assert.Equal(game, TestClient.Int(got, ref pos));
			Assert.Equal("best", TestClient.Str(got, ref pos));
			b.Send(GAME_TYPE_DATA, game, "best");
			got = b.Wait(GAME_TYPE_DATA);
			pos = 0;
			TestClient.Int(got, ref pos);
			TestClient.Str(got, ref pos);
			Assert.Equal("alice", TestClient.Str(got, ref pos));

			// A name never set gives a warning; the names after it are still read and the member stays.
			b.Send(GAME_DATA, game, "nothing", "state");
			Assert.Equal(String.Format(Strings.NoData, Strings.Parameter, "nothing"), b.WaitText(WARNING));
			got = b.Wait(GAME_DATA);
			pos = 0;
			// The first three parameters of the reply are skipped to reach the state name and its
			// value.
			for (int i = 0; i < 3; i++)
				got.GetParameter(ref pos);
			Assert.Equal("state", TestClient.Str(got, ref pos));
			Assert.Equal(2, TestClient.Int(got, ref pos));
			b.Send(GAME_TYPE_DATA, game, "nothing", "best");
			Assert.Equal(String.Format(Strings.NoData, Strings.Parameter, "nothing"), b.WaitText(WARNING));
			got = b.Wait(GAME_TYPE_DATA);
			pos = 0;
			// In this reply, four parameters come before the value alice.
			for (int i = 0; i < 4; i++)
				got.GetParameter(ref pos);
			Assert.Equal("alice", TestClient.Str(got, ref pos));
			Assert.False(b.Closed);
		}

		[Fact]
		public void AdminCommandsAndFindGameType()
		{
			string heard = null;
			// The admin handler records who spoke and what they said. The game-type handler
			// answers with bytes built from the type and version, so the test can spot them in
			// GAME_TYPE_INFO.
			lobby.AdminCommand += delegate(ServerLobby l, MemberInfo m, string text) { heard = m.Username + ": " + text; };
			lobby.FindGameType += delegate(ServerLobby l, string type, string version) { return Encoding.UTF8.GetBytes(type + version); };
			TestClient a = TestClient.SignIn(port, "alice");
			a.Send(ADMIN, "shutdown");
			Assert.Equal(Strings.AdminOnly, a.WaitText(ERROR));

			// root signs in after the default flags change to 0x10000, and unlike alice, his ADMIN
			// reaches the hook.
			lobby.DefaultMemberFlags = 0x10000;
			TestClient root = TestClient.SignIn(port, "root");
			root.Send(ADMIN, "shutdown");
			root.Send(FIND_GAME_TYPE, "Bridge", "1.0");
			ByteBuilder got = root.Wait(GAME_TYPE_INFO);
			Assert.Equal("root: shutdown", heard);
			int pos = 0;
			got.GetParameter(ref pos);
			got.GetParameter(ref pos);
			// The third parameter of GAME_TYPE_INFO holds the bytes returned by the FindGameType
			// handler.
			Assert.Equal("Bridge1.0", TestClient.Str(got, ref pos));
		}

		/// <summary>
		/// A server-side game that is both the type and its single instance: CreateGame returns
		/// this, and each callback appends to log so the test can check the order of calls.
		/// </summary>
		class EchoGameType : IServersideGameType, IServersideGame
		{
			public string log = "";
			public string URL { get { return "http://x/Echo"; } }
			public string Version { get { return "2.0"; } }
			public ServerLobbyProxy Lobby { get; set; }
			public IServersideGame CreateGame(ServerLobbyProxy lobby, GameInfo gi) { return this; }
			public void Initialise() { log += "init;"; }
			public bool CanJoin(int member, int reqid, string password, out string reason)
			{
				// Only the password let me is accepted; any other gets the reason say please.
				reason = password == "let me" ? "" : "say please";
				return password == "let me";
			}
			public void Joined(int member) { log += "joined " + Lobby.Member(member).Username + ";"; }
			public void Left(int member) { log += "left;"; }
			public void GameMessage(int member, uint code, ByteBuilder data, int pos) { log += code.ToString("X") + " " + TestClient.Str(data, ref pos) + ";"; }
			public void Close() { }
		}

		[Fact]
		public void ServersideGamesGetJoinsMessagesAndLeaves()
		{
			EchoGameType echo = new EchoGameType();
			GameInfo gi = lobby.CreateServersideGame(echo, 4, 0, "echo", "");
			TestClient a = TestClient.SignIn(port, "alice");
			// No creator answers here, because the game's CanJoin decides. A refusal comes back as
			// a JOIN_RESPONSE holding 0 and the reason.
			a.Send(JOIN_GAME, gi.ID, 1, "hi");
			ByteBuilder no = a.Wait(JOIN_RESPONSE);
			int pos = 0;
			no.GetParameter(ref pos);
			no.GetParameter(ref pos);
			Assert.Equal(0, TestClient.Int(no, ref pos));
			Assert.Equal("say please", TestClient.Str(no, ref pos));

			a.Send(JOIN_GAME, gi.ID, 2, "let me");
			// Waiting for a one-player GAME_INFO shows that the second join went through.
			Players(a, 1);
			a.Send(PASS_TO_GAME, 0x99, gi.ID, "move");
			a.Send(LEAVE_GAME, gi.ID);
			a.Wait(LEAVE_GAME);
			// The log shows that Initialise ran before the join, and that the relayed move arrives
			// as its code in hex followed by the text.
			Assert.Equal("init;joined alice;99 move;left;", echo.log);
		}

		[Fact]
		public void TrafficIsEncryptedWithTheKeyHandedOver()
		{
			using (TcpClient raw = new TcpClient("127.0.0.1", port))
			{
				NetworkStream s = raw.GetStream();
				byte[] head = new byte[8];
				// The first header read from a bare socket gives code 0 and a length of 32.
				s.Read(head, 0, 8);
				Assert.Equal(0, ClientInfo.GetInt(head, 0, 4));
				Assert.Equal(32, ClientInfo.GetInt(head, 4, 4));
				byte[] rest = new byte[4096];
				// The pause lets later bytes arrive, so the check below sees more than one read's
				// worth of traffic.
				System.Threading.Thread.Sleep(300);
				int n = s.Read(rest, 0, rest.Length);
				Assert.DoesNotContain(Strings.Version, Encoding.UTF8.GetString(rest, 0, n));
			}
			// A normal sign-in still works after the bare socket has gone.
			TestClient a = TestClient.SignIn(port, "alice");
			Assert.Equal("alice", lobby.Member(a.ID).Username);
		}

		[Fact]
		public void EachRefusalComesBackAsItsMessage()
		{
			TestClient anon = new TestClient(port);
			anon.Wait(CHALLENGE);
			// Before LOGIN, CREATE_GAME is refused with MustSignIn.
			anon.Send(CREATE_GAME, 4);
			Assert.Equal(Strings.MustSignIn, anon.WaitText(ERROR));

			TestClient a = TestClient.SignIn(port, "alice");
			TestClient b = TestClient.SignIn(port, "bob");
			TestClient c = TestClient.SignIn(port, "carol");
			// No game with ID 5 exists in this fresh lobby.
			b.Send(JOIN_GAME, 5, 1, "");
			Assert.Equal(String.Format(Strings.UnknownGame, 5), b.WaitText(ERROR));

			// A game for one player is already full with its creator in it.
			int small = Create(a, 1, "");
			b.Send(JOIN_GAME, small, 1, "");
			Assert.Equal(Strings.GameFull, Refusal(b));
			a.Send(JOIN_GAME, small, 1, "");
			Assert.Equal(Strings.AlreadyJoined, a.WaitText(ERROR));
			// This code equals CLOSE_GAME, and bob is not the creator of small.
			b.Send(0x7272E001, small);
			Assert.Equal(String.Format(Strings.NoRight, Strings.Close, Strings.Game, small), b.WaitText(ERROR));
			// Only a player can leave a game; the creator's one-player game stays.
			b.Send(LEAVE_GAME, small);
			Assert.Equal(String.Format(Strings.NoRight, Strings.Access, Strings.Game, small), b.WaitText(ERROR));
			Assert.True(lobby.games.ContainsKey(small));

			// A wrong password is refused at once. The right one passes the request on to the
			// creator as JOIN_GAME.
			int locked = Create(a, 4, "secret");
			b.Send(JOIN_GAME, locked, 1, "guess");
			Assert.Equal(Strings.GameLocked, Refusal(b));
			b.Send(JOIN_GAME, locked, 1, "secret");
			a.Wait(JOIN_GAME);
			// Only the creator answers a request to join.
			c.Send(JOIN_REQUEST_RESPONSE, b.ID, 1, locked, 1, "come in");
			Assert.Equal(String.Format(Strings.NoRight, Strings.Modify, Strings.Game, locked), c.WaitText(ERROR));
			// carol's answer is refused, and bob is not added to the game.
			Assert.False(lobby.MemberInGame(b.ID, locked));

			a.Send(0x72723009, locked, 3);
			// Sync makes sure this message from alice has been handled before carol asks to join,
			// and carol is then refused with GameClosed.
			Sync(a);
			c.Send(JOIN_GAME, locked, 1, "secret");
			Assert.Equal(Strings.GameClosed, Refusal(c));

			a.Send(START_GAME, locked, 0);
			a.Wait(START_GAME);
			// Starting an already-started game gives a GAME_ERROR naming the game.
			a.Send(START_GAME, locked, 0);
			Assert.Equal(String.Format(Strings.AlreadyInProgress, Strings.Game, "table"), a.WaitText(GAME_ERROR));

			// CREATE_GAME with only one parameter gives an invalid-format error, and the server
			// then closes the connection.
			a.Send(CREATE_GAME, 4);
			Assert.Contains("invalid format", a.WaitText(ERROR));
			Assert.True(a.WaitClosed());
		}

		/// <summary>
		/// Returns once the server has handled what c sent before.
		/// </summary>
		static void Sync(TestClient c)
		{
			// No ProcessCommand handler is set where this is used, so /sync gets the
			// unknown-command SYSTEM reply, which serves as a round trip.
			c.Send(CHAT, 1, 0, "/sync", 0);
			c.Wait(SYSTEM);
		}

		static string Refusal(TestClient c)
		{
			// The reply must be a refusal: after two parameters comes 0, and the reason text
			// follows it.
			ByteBuilder b = c.Wait(JOIN_RESPONSE);
			int pos = 0;
			b.GetParameter(ref pos);
			b.GetParameter(ref pos);
			Assert.Equal(0, TestClient.Int(b, ref pos));
			return TestClient.Str(b, ref pos);
		}
	}
}
