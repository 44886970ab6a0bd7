namespace TelvoNo.Net.Games
{
	using System;
	using System.Text;
	using System.Collections;
	using TelvoNo.Net;

	public delegate bool UserJoinedEvent(ServerLobby lobby, MemberInfo mem, string password, ref string message);
	public delegate void MemberTextEvent(ServerLobby lobby, MemberInfo mem, string text);
	public delegate byte[] FindGameTypeHandler(ServerLobby lobby, string gametype, string version);
	public delegate void ServerLogEvent(ServerLobby lobby, string user, string game, string action, string notes);
	public delegate bool ServerCommandEvent(ServerLobby lobby, MemberInfo mem, int to, string command, string text, ref string result);
	public delegate bool ProcessCodeEvent(ServerLobby lobby, MemberInfo mem, uint code, byte[] bytes, int len);

	/// <summary>
	/// A member signed in to the lobby.  Its ID is its connection's id.
	/// </summary>
	public class MemberInfo
	{
		public int ID;
		public uint Flags;
		public string Username;
		public string DisplayName;
	}

	/// <summary>
	/// A game as the lobby knows it.  Players[i] has the flags PlayerFlags[i]; bit 1 means ready, or the creator.
	/// </summary>
	public class GameInfo
	{
		public int ID;
		public uint Flags;
		public int CreatorID;
		public int MaxPlayers;
		public string GameType;
		public string Version;
		public string Name;
		public string Password;
		public bool Serverside;
		public int[] Players;
		public uint[] PlayerFlags;
		public IServersideGame Game;
		public object Data;
	}

	/// <summary>
	/// What the server and client lobbies share: the members and games, and the way their messages are laid out.
	/// </summary>
	public class BaseLobby
	{
		// Parameter types
		private const byte PARAM_INT = 1;
		private const byte PARAM_STRING = 3;

		/// <summary>
		/// Members by ID.
		/// </summary>
		public Hashtable members = new Hashtable();

		/// <summary>
		/// Games by ID.
		/// </summary>
		public Hashtable games = new Hashtable();

		/// <summary>
		/// Called for each message from a signed-in member after the lobby's own handling.  Returns true if it handled the message.
		/// </summary>
		public ProcessCodeEvent ProcessCode;

		/// <summary>
		/// The member with this ID, or null.
		/// </summary>
		public MemberInfo Member(int id)
		{
			return members[id] as MemberInfo;
		}

		/// <summary>
		/// True if the member plays in the game.
		/// </summary>
		public bool MemberInGame(int member, int game)
		{
			return MemberIndexInGame(member, game) >= 0;
		}

		/// <summary>
		/// The member's index in the game's players, or -1.
		/// </summary>
		public int MemberIndexInGame(int member, int game)
		{
			GameInfo gi = games[game] as GameInfo;
			if (gi == null)
				return -1;
			return Array.IndexOf(gi.Players, member);
		}

		/// <summary>
		/// Writes a line to the console log.
		/// </summary>
		public void DoLog(string text)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + text);
		}

		/// <summary>
		/// Takes the first word off the text and returns it.
		/// </summary>
		public static string nextword(ref string text)
		{
			text = text.TrimStart();
			int space = text.IndexOf(' ');
			if (space < 0)
			{
				string all = text;
				text = "";
				return all;
			}
			string word = text.Substring(0, space);
			text = text.Substring(space + 1).TrimStart();
			return word;
		}

		// format: UTF8(text), IntType(challenge type)
		public byte[] PrepareChallenge(string text, int type)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(Encoding.UTF8.GetBytes(text), PARAM_STRING);
			bb.AddParameter(ClientInfo.IntToBytes(type), PARAM_INT);
			return bb.Read(0, bb.Length);
		}

		// format: IntType(from), IntType(request id), IntType(response), UTF8(message)
		public byte[] PrepareResponse(int from, int reqid, int response, string msg)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.IntToBytes(from), PARAM_INT);
			bb.AddParameter(ClientInfo.IntToBytes(reqid), PARAM_INT);
			bb.AddParameter(ClientInfo.IntToBytes(response), PARAM_INT);
			bb.AddParameter(Encoding.UTF8.GetBytes(msg == null ? "" : msg), PARAM_STRING);
			return bb.Read(0, bb.Length);
		}

		public byte[] PrepareTwoIDs(int first, int second)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.IntToBytes(first), PARAM_INT);
			bb.AddParameter(ClientInfo.IntToBytes(second), PARAM_INT);
			return bb.Read(0, bb.Length);
		}

		public byte[] PrepareIDAndString(int id, string text)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.IntToBytes(id), PARAM_INT);
			bb.AddParameter(Encoding.UTF8.GetBytes(text), PARAM_STRING);
			return bb.Read(0, bb.Length);
		}

		// format: IntType(scope), IntType(from), UTF8(text), IntType(to)
		public byte[] PrepareChat(int scope, int from, string text, int to)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.IntToBytes(scope), PARAM_INT);
			bb.AddParameter(ClientInfo.IntToBytes(from), PARAM_INT);
			bb.AddParameter(Encoding.UTF8.GetBytes(text), PARAM_STRING);
			bb.AddParameter(ClientInfo.IntToBytes(to), PARAM_INT);
			return bb.Read(0, bb.Length);
		}
	}

	/// <summary>
	/// What a game sees of its lobby.
	/// </summary>
	public class LobbyProxy
	{
		protected BaseLobby lobby;

		public LobbyProxy(BaseLobby lobby)
		{
			this.lobby = lobby;
		}

		public MemberInfo Member(int id)
		{
			return lobby.Member(id);
		}

		public bool MemberInGame(int member, int game)
		{
			return lobby.MemberInGame(member, game);
		}

		public int MemberIndexInGame(int member, int game)
		{
			return lobby.MemberIndexInGame(member, game);
		}
	}

	/// <summary>
	/// What a server-side game sees of the ServerLobby that runs it.
	/// </summary>
	public class ServerLobbyProxy : LobbyProxy
	{
		public readonly ServerLobby Lobby;

		public ServerLobbyProxy(ServerLobby lobby) : base(lobby)
		{
			Lobby = lobby;
		}
	}

	/// <summary>
	/// A game type that runs on the server; the program that hosts ServerLobby hands it in.
	/// </summary>
	public interface IServersideGameType
	{
		string URL { get; }
		string Version { get; }
		IServersideGame CreateGame(ServerLobbyProxy lobby, GameInfo gi);
	}

	/// <summary>
	/// A game run by the server: it is told who joins and leaves, and gets the messages passed to the game owner.
	/// </summary>
	public interface IServersideGame
	{
		ServerLobbyProxy Lobby { get; set; }
		void Initialise();
		bool CanJoin(int member, int reqid, string password, out string reason);
		void Joined(int member);
		void Left(int member);
		void GameMessage(int member, uint code, ByteBuilder data, int pos);
		void Close();
	}
}
