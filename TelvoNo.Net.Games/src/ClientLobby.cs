namespace TelvoNo.Net.Games
{
	using System;
	using System.Text;
	using System.Threading;
	using System.Collections;
	using TelvoNo.Net;

	public delegate IGame CreateGameHandler(ClientLobby lobby, GameInfo gi);
	public delegate void LobbyTextEvent(ClientLobby lobby, uint code, string text);
	public delegate void ChatEvent(ClientLobby lobby, int scope, int from, string text, int to);
	public delegate void LobbyChangedEvent(ClientLobby lobby);

	/// <summary>
	/// Handles a lobby from the client point of view: signs on, keeps members and games current, and hands each game's messages to its game.  Messages are handed on to the thread that made the lobby (the UI thread) before anyone sees them.
	/// </summary>
	public class ClientLobby : BaseLobby
	{
		// Message codes
		private const uint MSG_CLIENT_LOGIN = 0x72720000;
		private const uint MSG_CREATE_GAME = 0x72723001;
		private const uint MSG_JOIN_REQUEST_RESPONSE = 0x72723006;
		private const uint MSG_SIGNON_CHALLENGE = 0x72726000;
		private const uint MSG_GAME_TYPE_INFO = 0x72727000;
		private const uint MSG_MEMBER_INFO = 0x72729000;
		private const uint MSG_LEAVE_SERVER = 0x72729001;
		private const uint MSG_SERVER_LOGIN = 0x72729002;
		private const uint MSG_MODIFY_MEMBER = 0x72729003;
		private const uint MSG_JOIN_RESPONSE = 0x72729004;
		private const uint MSG_GAME_INFO = 0x7272A000;
		private const uint MSG_GAME_ERROR = 0x7272AFFF;
		private const uint MSG_CHAT = 0x7272B001;
		private const uint MSG_SERVER_OPTIONS = 0x7272B002;
		private const uint MSG_CLOSE_GAME = 0x7272E001;
		private const uint MSG_JOIN_GAME = 0x7272E002;
		private const uint MSG_LEAVE_GAME = 0x7272E003;
		private const uint MSG_SYSTEM_MESSAGE = 0x7272FFFD;
		private const uint MSG_WARNING = 0x7272FFFE;
		private const uint MSG_ERROR = 0x7272FFFF;

		private const int CHAT_GAME = 2;
		private const int CHALLENGE_INITIAL = 0;
		private const int RESPONSE_NAK = 0;
		private const uint GAME_FLAG_LOCKED = 1;

		private ClientInfo connection;
		private SynchronizationContext context;
		private string username, password;
		private int myID = -1;
		private int nextRequest = 1;
		private ClientLobbyProxy proxy;

		/// <summary>
		/// The game objects of the games this member plays in, by game ID.
		/// </summary>
		public Hashtable GameObjects = new Hashtable();

		/// <summary>
		/// Called when this member appears in a game's players; gives the game that will get its messages.
		/// </summary>
		public CreateGameHandler MakeGame;

		/// <summary>
		/// System messages, warnings and errors, a refused sign-in among them.
		/// </summary>
		public event LobbyTextEvent Message;

		/// <summary>
		/// Chat outside of games.
		/// </summary>
		public event ChatEvent Chat;

		/// <summary>
		/// The members or the games have changed.
		/// </summary>
		public event LobbyChangedEvent Changed;

		/// <summary>
		/// Messages are handed to the thread that makes the lobby, if it has a synchronisation context.
		/// </summary>
		public ClientLobby()
		{
			context = SynchronizationContext.Current;
			proxy = new ClientLobbyProxy(this);
		}

		public ClientLobbyProxy Proxy { get { return proxy; } }

		/// <summary>
		/// This member's ID; -1 until signed in.
		/// </summary>
		public int MyID { get { return myID; } }

		public MemberInfo Me { get { return Member(myID); } }

		/// <summary>
		/// Connects and signs on with the name and password when the server asks.
		/// </summary>
		public void Connect(string host, int port, string username, string password)
		{
			this.username = username;
			this.password = password;
			connection = new ClientInfo(host, port);
			connection.OnReadMessage += new ConnectionReadMessage(ReadMessage);
			connection.OnClose += new ConnectionClosed(Closed);
			connection.BeginReceive();
		}

		public void SendMessage(uint code, byte[] bytes, byte paramType)
		{
			connection.SendMessage(code, bytes, paramType);
		}

		public void CreateGame(int maxplayers, string gametype, string version, string name, string pwd)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.IntToBytes(maxplayers), 1);
			bb.AddParameter(Encoding.UTF8.GetBytes(gametype), 3);
			bb.AddParameter(Encoding.UTF8.GetBytes(version), 3);
			bb.AddParameter(ClientInfo.UintToBytes(pwd.Length > 0 ? GAME_FLAG_LOCKED : 0), 2);
			bb.AddParameter(Encoding.UTF8.GetBytes(name), 3);
			bb.AddParameter(Encoding.UTF8.GetBytes(pwd), 3);
			SendMessage(MSG_CREATE_GAME, bb.Read(0, bb.Length), 0);
		}

		public void JoinGame(int gameid, string pwd)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.IntToBytes(gameid), 1);
			bb.AddParameter(ClientInfo.IntToBytes(nextRequest++), 1);
			bb.AddParameter(Encoding.UTF8.GetBytes(pwd), 3);
			SendMessage(MSG_JOIN_GAME, bb.Read(0, bb.Length), 0);
		}

		public void LeaveGame(int gameid)
		{
			SendMessage(MSG_LEAVE_GAME, ClientInfo.IntToBytes(gameid), 1);
		}

		/// <summary>
		/// Chat to the server (scope 1), a game (2, to is its ID) or a member (3, to is the member).  A text starting with '/' is a command for the server.
		/// </summary>
		public void DoChat(int scope, string text, int to)
		{
			SendMessage(MSG_CHAT, PrepareChat(scope, to, text, to), 0);
		}

		private void ReadMessage(ClientInfo ci, uint code, byte[] bytes, int len)
		{
			object[] message = new object[] { code, bytes };
			if (context != null)
				context.Post(new SendOrPostCallback(Handle), message);
			else
				Handle(message);
		}

		private void Closed(ClientInfo ci)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(Encoding.UTF8.GetBytes("The connection to the server was closed"), 3);
			ReadMessage(ci, MSG_ERROR, bb.Read(0, bb.Length), bb.Length);
		}

		private static string GetString(ByteBuilder p, ref int pos)
		{
			return Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
		}

		private static int GetInt(ByteBuilder p, ref int pos)
		{
			return ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
		}

		private static int[] GetInts(ByteBuilder p, ref int pos)
		{
			byte[] bytes = p.GetParameter(ref pos).content;
			int[] values = new int[bytes.Length / 4];
			for (int i = 0; i < values.Length; i++)
				values[i] = ClientInfo.GetInt(bytes, i * 4, 4);
			return values;
		}

		private void Report(uint code, string text)
		{
			if (Message != null)
				Message(this, code, text);
		}

		private void DoChanged()
		{
			if (Changed != null)
				Changed(this);
		}

		private void Handle(object state)
		{
			uint code = (uint)((object[])state)[0];
			byte[] bytes = (byte[])((object[])state)[1];
			ByteBuilder p = new ByteBuilder(bytes, bytes.Length);
			int pos = 0;

			try
			{
				switch (code)
				{
					case MSG_SERVER_OPTIONS:
					case MSG_MODIFY_MEMBER:
					case MSG_GAME_TYPE_INFO:
						break;

					case MSG_SIGNON_CHALLENGE:
					{
						string text = GetString(p, ref pos);
						if (GetInt(p, ref pos) != CHALLENGE_INITIAL)
						{
							Report(MSG_ERROR, text);
							break;
						}
						ByteBuilder bb = new ByteBuilder();
						bb.AddParameter(Encoding.UTF8.GetBytes(username), 3);
						bb.AddParameter(Encoding.UTF8.GetBytes(password), 3);
						SendMessage(MSG_CLIENT_LOGIN, bb.Read(0, bb.Length), 0);
						break;
					}

					case MSG_SERVER_LOGIN:
						myID = GetInt(p, ref pos);
						DoChanged();
						break;

					case MSG_MEMBER_INFO:
					{
						int id = GetInt(p, ref pos);
						// Updated in place: games hold on to their MemberInfo objects.
						MemberInfo mi = Member(id);
						if (mi == null)
							mi = new MemberInfo();
						mi.ID = id;
						mi.Flags = (uint)GetInt(p, ref pos);
						mi.Username = GetString(p, ref pos);
						mi.DisplayName = GetString(p, ref pos);
						members[id] = mi;
						DoChanged();
						break;
					}

					case MSG_LEAVE_SERVER:
						members.Remove(GetInt(p, ref pos));
						DoChanged();
						break;

					case MSG_GAME_INFO:
					{
						int id = GetInt(p, ref pos);
						int afterID = pos;
						// Updated in place: games read their own GameInfo.
						GameInfo gi = games[id] as GameInfo;
						if (gi == null)
							gi = new GameInfo();
						gi.ID = id;
						gi.Flags = (uint)GetInt(p, ref pos);
						gi.CreatorID = GetInt(p, ref pos);
						gi.MaxPlayers = GetInt(p, ref pos);
						gi.GameType = GetString(p, ref pos);
						gi.Version = GetString(p, ref pos);
						gi.Name = GetString(p, ref pos);
						gi.Players = GetInts(p, ref pos);
						int[] flags = GetInts(p, ref pos);
						gi.PlayerFlags = new uint[flags.Length];
						for (int i = 0; i < flags.Length; i++)
							gi.PlayerFlags[i] = (uint)flags[i];
						games[id] = gi;

						IGame game = GameObjects[id] as IGame;
						if (Array.IndexOf(gi.Players, myID) < 0)
							EndGame(id);
						else if (game != null)
							game.ProcessGameCode(proxy, code, p, ref afterID);
						else if (MakeGame != null)
						{
							game = MakeGame(this, gi);
							if (game != null)
								GameObjects[id] = game;
						}
						DoChanged();
						break;
					}

					case MSG_CLOSE_GAME:
					{
						int id = GetInt(p, ref pos);
						games.Remove(id);
						EndGame(id);
						DoChanged();
						break;
					}

					case MSG_JOIN_GAME:
					{
						// The server has checked full, closed and password already: the creator says yes.
						int reqid = GetInt(p, ref pos);
						int memid = GetInt(p, ref pos);
						int gameid = GetInt(p, ref pos);
						ByteBuilder bb = new ByteBuilder();
						bb.AddParameter(ClientInfo.IntToBytes(memid), 1);
						bb.AddParameter(ClientInfo.IntToBytes(reqid), 1);
						bb.AddParameter(ClientInfo.IntToBytes(gameid), 1);
						bb.AddParameter(ClientInfo.IntToBytes(1), 1);
						bb.AddParameter(new byte[0], 3);
						SendMessage(MSG_JOIN_REQUEST_RESPONSE, bb.Read(0, bb.Length), 0);
						break;
					}

					case MSG_JOIN_RESPONSE:
					{
						GetInt(p, ref pos);
						GetInt(p, ref pos);
						int response = GetInt(p, ref pos);
						string text = GetString(p, ref pos);
						if (response == RESPONSE_NAK)
							Report(MSG_ERROR, text);
						break;
					}

					case MSG_LEAVE_GAME:
						GetInt(p, ref pos);
						Report(MSG_SYSTEM_MESSAGE, GetString(p, ref pos));
						break;

					case MSG_CHAT:
					{
						int scope = GetInt(p, ref pos);
						int from = GetInt(p, ref pos);
						string text = GetString(p, ref pos);
						int to = GetInt(p, ref pos);
						IGame game = GameObjects[to] as IGame;
						if (scope == CHAT_GAME && game != null)
							game.ProcessGameChat(from, text, scope);
						else if (Chat != null)
							Chat(this, scope, from, text, to);
						break;
					}

					case MSG_SYSTEM_MESSAGE:
					case MSG_WARNING:
					case MSG_ERROR:
					case MSG_GAME_ERROR:
						Report(code, GetString(p, ref pos));
						break;

					default:
					{
						// Every other message is for a game, whose ID comes first.
						IGame game = GameObjects[GetInt(p, ref pos)] as IGame;
						if (game != null)
							game.ProcessGameCode(proxy, code, p, ref pos);
						break;
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error in message " + code.ToString("X8") + ": " + e);
			}
		}

		/// <summary>
		/// Forgets the game object of a game this member no longer plays in, and takes its window away.
		/// </summary>
		private void EndGame(int id)
		{
			IGame game = GameObjects[id] as IGame;
			if (game == null)
				return;
			GameObjects.Remove(id);
			// Hidden rather than disposed: a game may still have a pause running that calls back into its window.
			if (game.SetupForm != null)
				game.SetupForm.Hide();
		}
	}

	/// <summary>
	/// What a client-side game sees of its lobby.
	/// </summary>
	public class ClientLobbyProxy : LobbyProxy
	{
		private ClientLobby client;

		public ClientLobbyProxy(ClientLobby lobby) : base(lobby)
		{
			client = lobby;
		}

		public int MyID { get { return client.MyID; } }
		public MemberInfo Me { get { return client.Me; } }

		public void SendMessage(uint code, byte[] bytes, byte paramType)
		{
			client.SendMessage(code, bytes, paramType);
		}

		public void DoChat(int scope, string text, int to)
		{
			client.DoChat(scope, text, to);
		}
	}
}
