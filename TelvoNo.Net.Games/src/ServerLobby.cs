/*
 * Runs the server side of a game lobby on top of a Server that accepts client connections. Each
 * new connection gets the version string and a sign-on challenge. Its messages go to
 * ClientReadMessage, which admits a member on MSG_CLIENT_LOGIN and hands every later message to
 * ServerDoCode, one case per message code. Games live in the games table keyed by ID, with
 * parallel Players and PlayerFlags arrays, and any change is rebroadcast as a full MSG_GAME_INFO
 * record. Server-side games also get calls into their game object on join, leave, message and
 * close, and ClientClosed removes a departing member and their seats.
 */
namespace TelvoNo.Net.Games
{
	using System;
	using System.Text;
	using System.Collections;

    /// <summary>
    /// Handles a lobby from the server point of view.  Handles the underlying network protocol, including signon and logoff, adding and removing games, sending and receiving asynchronous notifications, etc.  Objects derived from this class can be used to process other protocol messages, to process user commands, or to receive notification of various events.
    /// </summary>
    public class ServerLobby : BaseLobby
    {
        // Message codes
        private const uint MSG_CLIENT_LOGIN = 0x72720000;
        /// <summary>
        /// Incoming codes in ClientReadMessage and ServerDoCode are compared against this block,
        /// and outgoing messages use it too. Relayed messages (pass-to-member, pass-to-game and
        /// broadcasts) instead carry a code chosen by the sending client.
        /// </summary>
        private const uint MSG_PASS_TO_MEMBER = 0x72720001;
        private const uint MSG_BROADCAST = 0x72720002;
        private const uint MSG_GAME_BROADCAST = 0x72720003;
        private const uint MSG_PASS_TO_GAME = 0x72720004;
        private const uint MSG_FIND_GAME_TYPE = 0x72721001;
        private const uint MSG_SET_DISPLAY_NAME = 0x72722000;
        private const uint MSG_ADMINISTRATIVE_COMMAND = 0x72722001;
        private const uint MSG_CREATE_GAME = 0x72723001;
        private const uint MSG_CHANGE_MEMBER_FLAGS = 0x72723002;
        private const uint MSG_CHANGE_GAME_RULES = 0x72723005;
        private const uint MSG_JOIN_REQUEST_RESPONSE = 0x72723006;
        private const uint MSG_MODIFY_GAME_FLAGS = 0x72723009;
        private const uint MSG_SIGNON_CHALLENGE = 0x72726000;
        private const uint MSG_GAME_TYPE_INFO = 0x72727000;
        private const uint MSG_MEMBER_INFO = 0x72729000;
        private const uint MSG_LEAVE_SERVER = 0x72729001;
        private const uint MSG_SERVER_LOGIN = 0x72729002;
        private const uint MSG_MODIFY_MEMBER = 0x72729003;
        private const uint MSG_JOIN_RESPONSE = 0x72729004;
        private const uint MSG_GAME_INFO = 0x7272A000;
        private const uint MSG_MEMBER_GAMES_UPDATE = 0x7272A001;
        private const uint MSG_GAME_ERROR = 0x7272AFFF;
        private const uint MSG_RESYNCH_REQUEST = 0x7272B000;
        private const uint MSG_CHAT = 0x7272B001;
        private const uint MSG_SERVER_OPTIONS = 0x7272B002;
        private const uint MSG_SET_GAME_TYPE_DATA = 0x7272C000;
        private const uint MSG_GAME_TYPE_DATA = 0x7272C001;
        private const uint MSG_SET_MEMBER_FLAGS = 0x7272D001;
        private const uint MSG_CLOSE_GAME = 0x7272E001;
        private const uint MSG_JOIN_GAME = 0x7272E002;
        private const uint MSG_LEAVE_GAME = 0x7272E003;
        private const uint MSG_START_GAME = 0x7272E004;
        private const uint MSG_SET_GAME_DATA = 0x7272E005;
        private const uint MSG_GAME_DATA = 0x7272E006;
        private const uint MSG_SYSTEM_MESSAGE = 0x7272FFFD;
        private const uint MSG_WARNING = 0x7272FFFE;
        private const uint MSG_ERROR = 0x7272FFFF;

        // Parameter types
        private const byte PARAM_NONE = 0;
        /// <summary>
        /// Type tags given to AddParameter and SendMessage. PARAM_NONE is used where the payload is
        /// already a built parameter list. In PlayerGamesBroadcast it chooses appending the raw
        /// bytes over adding one typed parameter.
        /// </summary>
        private const byte PARAM_INT = 1;
        private const byte PARAM_UINT = 2;
        private const byte PARAM_STRING = 3;
        private const byte PARAM_BYTES = 4;

        // Chat scopes
        private const int CHAT_SERVER = 1;
        private const int CHAT_GAME = 2;
        private const int CHAT_PRIVATE = 3;

        // Response and challenge types
        private const int RESPONSE_NAK = 0;
        /// <summary>
        /// RESPONSE values fill the ACK/NAK field of join responses built by PrepareResponse.
        /// CHALLENGE values mark a sign-on challenge as the first one sent by connect, or as a
        /// repeat after a rejected login or a duplicate login.
        /// </summary>
        private const int RESPONSE_ACK = 1;
        private const int CHALLENGE_INITIAL = 0;
        private const int CHALLENGE_RETRY = 1;

        // Flags
        private const uint GAME_FLAG_LOCKED = 1;
        /// <summary>
        /// Game flag bits are tested with bitwise AND, so several can be set at once. For example,
        /// flags 5 means locked and started, and 3 means locked and closed.
        /// </summary>
        private const uint GAME_FLAG_CLOSED = 2;
        private const uint GAME_FLAG_STARTED = 4;
        /// <summary>
        /// The admin bit sits in the upper 16 bits. MSG_SET_MEMBER_FLAGS keeps those bits, so a
        /// member cannot set or clear it through that message.
        /// </summary>
        private const uint MEMBER_FLAG_ADMIN = 0x10000;
        /// <summary>
        /// Bit in the flags parameter of MSG_SET_GAME_TYPE_DATA. When set, the stored pairs are
        /// resent to every open game of the same type.
        /// </summary>
        private const uint DATA_FLAG_BROADCAST = 1;
        private const int SERVERSIDE_MAX_PLAYERS = 256;

        /// <summary>
        /// The main server object.  Holds handlers and connections to clients.
        /// </summary>
		private Server server;

        /// <summary>
        /// The main server object.  Holds handlers and connections to clients.
        /// </summary>
		public Server Server { get { return server; } }

        /// <summary>
        /// ID number of the next game that will be created.
        /// </summary>
        private int nextGameID = 1000;

        /// <summary>
        /// A place for game types to store/read global data for that game type.
        /// </summary>
        private Hashtable GameTypeData = new Hashtable();

        /// <summary>
        /// If this is set, any new client will have these flags by default.  This is useful for debugging purposes.  Do not set this lightly.
        /// </summary>
        public uint DefaultMemberFlags = 0;

        /// <summary>
        /// If true, a user can send broadcasts with a message code of their own choosing to every connection.
        /// </summary>
        public bool AllowCustomBroadcasts = true;

        /// <summary>
        /// This is called when a user joins the server.  Users may not be able to do anything until you validate and authorize the user.  Returning false will cause the server to send the error message back.
        /// </summary>
        public UserJoinedEvent UserJoined;

        /// <summary>
        /// Called when a member with administrator rights sends an administrative command.
        /// </summary>
        public event MemberTextEvent AdminCommand;

        /// <summary>
        /// Called when a client asks for information about a server-side game type.
        /// </summary>
        public event FindGameTypeHandler FindGameType;

        /// <summary>
        /// Initialises a new server lobby on the specified port.
        /// </summary>
        /// <param name="port">The port number to listen on for connecting clients.</param>
		public ServerLobby(int port)
		{
			// Only ClientReady is wired here. Each connection's read and close handlers are
			// attached later, in connect, once that client is ready.
			server = new Server(port);
			server.ClientReady += new ClientEvent(connect);
            server.DefaultEncryptionType = EncryptionType.ServerKey;
		}

        /// <summary>
        /// Closes all remaining games when the lobby is finalised.
        /// </summary>
        ~ServerLobby()
        {
            // The table is cloned because CloseGame removes entries from games, and changing a
            // Hashtable while enumerating it throws.
            Hashtable table = (Hashtable)games.Clone();
            foreach (GameInfo gi in table.Values)
                CloseGame(gi);
        }

		// A client has connected

		private bool connect(Server server, ClientInfo ci)
		{
			// From here on, every message from this connection goes to ClientReadMessage, and its
			// closing goes to ClientClosed.
			ci.OnReadMessage += new ConnectionReadMessage(ClientReadMessage);
			ci.OnClose += new ConnectionClosed(ClientClosed);
			ci.MessageType = MessageType.CodeAndLength;

			// The client gets the version string and then the initial sign-on challenge. Until it
			// answers with MSG_CLIENT_LOGIN, any other code it sends earns only
			// Strings.MustSignIn.
			ci.SendMessage(MSG_SERVER_OPTIONS, Encoding.UTF8.GetBytes(Strings.Version), PARAM_STRING);
            ci.SendMessage(MSG_SIGNON_CHALLENGE, PrepareChallenge(Strings.InitialChallenge, CHALLENGE_INITIAL), PARAM_NONE);

			DoLog("New connection " + ci.ID + " was accepted from " + ci.Socket.RemoteEndPoint);

            DoServerLog("-", 0, "Connect", "Socket: " + ci.ID + "; Address: " + ci.Socket.RemoteEndPoint);

			return true;
		}

		// A client has disconnected

		private void ClientClosed(ClientInfo ci)
		{
			// Members are keyed by connection ID, so a miss here means the connection never
			// finished logging in.
			MemberInfo mem = (MemberInfo)members[ci.ID];

			if (mem != null)
			{
                // Iterating a clone lets RemovePlayerFromGame close games, which removes them from
                // games, while the loop is still running.
                Hashtable table = (Hashtable)games.Clone();
				foreach (GameInfo gi in table.Values)
				{
					if (MemberInGame(mem.ID, gi.ID))
					{
                        // This may close a client-run game whose last player this was, or pass the
                        // creator role to the next remaining player.
                        RemovePlayerFromGame(mem.ID, gi);
					}
				}

                // The departure is broadcast using the member's last known record, before the
                // member entry is dropped.
                server.BroadcastMessage(MSG_LEAVE_SERVER, PrepareMemberInfo(mem), PARAM_NONE);
				members.Remove(mem.ID);

				DoLog("Member " + mem.Username + " (" + mem.ID + ") left");
				DoServerLog(mem.Username, 0, "Disconnect", "Socket: " + ci.ID);
			}
			else
			{
				DoLog("Unknown connection " + ci.ID + " was closed");
				DoServerLog("-", 0, "Disconnect", "Socket: " + ci.ID);
			}
		}

        /// <summary>
        /// An optional hook for monitoring.
        /// Called whenever the lobby logs a security-relevant action.
        /// </summary>
        public event ServerLogEvent ServerLog;

        /// <summary>
        /// Logs an action that is generally considered a security-conscious action. 
        /// </summary>
        /// <param name="user">Member doing the action.</param>
        /// <param name="game">Related game, if it applies.</param>
        /// <param name="action">
        /// Short code-word to identify this action.
        /// </param>
        /// <param name="notes">Any notes you wish to add to this entry.</param>
		private void DoServerLog(int user, int game, string action, string notes)
		{
            // Looks up the member by ID and hands the result to the MemberInfo overload, which
            // writes "-" when it receives null.
            MemberInfo u = Member(user);
            DoServerLog(u, game, action, notes);
		}
        /// <summary>
        /// Logs an action that is generally considered a security-conscious action. 
        /// </summary>
        /// <param name="user">Member doing the action.</param>
        /// <param name="game">Related game, if it applies.</param>
        /// <param name="action">
        /// Short code-word to identify this action.
        /// </param>
        /// <param name="notes">Any notes you wish to add to this entry.</param>
		private void DoServerLog(MemberInfo user, int game, string action, string notes)
		{
            // For example, username player1 with ID 7 is logged as "player1 (7)".
            string user_str = user != null
                ? user.Username + " (" + user.ID + ")"
                : "-";
			DoServerLog(user_str, game, action, notes);
		}
        /// <summary>
        /// Logs an action that is generally considered a security-conscious action. 
        /// </summary>
        /// <param name="user">Player doing the action.</param>
        /// <param name="game">Related game, if it applies.</param>
        /// <param name="action">
        /// Short code-word to identify this action.
        /// </param>
        /// <param name="notes">Any notes you wish to add to this entry.</param>
		private void DoServerLog(string user, int game, string action, string notes)
		{
			// Game 0 is passed for actions not tied to a game, and it normally matches no entry
			// because IDs start at 1000. The as-cast yields null for a missing key, so such
			// entries log the game as "-".
			GameInfo gi = games[game] as GameInfo;
            string game_str = gi != null
                ? gi.Name + " (" + gi.ID + ")"
                : "-";
	
			// Logging is skipped when nothing subscribes to ServerLog.
			if (ServerLog != null)
				ServerLog(this, user, game_str, action, notes);
		}

		// A client has sent a message to the server

		private void ClientReadMessage(ClientInfo ci, uint code, byte[] bytes, int len)
		{
			// Logged-in members go straight to ServerDoCode. For any other connection, only
			// MSG_CLIENT_LOGIN is accepted.
			MemberInfo mem = (MemberInfo)members[ci.ID];

			if (mem != null)
			{
				ServerDoCode(ci, mem, code, bytes, len);
			}
			else if (code == MSG_CLIENT_LOGIN)
			{
				// The login payload holds two parameters read in order: username first, then
				// password, each decoded as UTF-8.
				ByteBuilder p = new ByteBuilder(bytes, len);
                int pos = 0;

				try
				{
					string username = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
					string password = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);

					// The member ID equals the connection ID. That is how the members table,
					// server[...] lookups and game Players arrays all refer to the same client.
					mem = new MemberInfo();
					mem.ID = ci.ID;
					mem.Flags = DefaultMemberFlags;
					mem.Username = mem.DisplayName = username;

                    if (UserJoined != null)
                    {
                        string msg = Strings.BadLoginChallenge;
                        // On rejection the connection stays open and no member is added. The
                        // client can therefore answer the retry challenge with another
                        // MSG_CLIENT_LOGIN.
                        if (!UserJoined(this, mem, password, ref msg))
                        {
                            // Send a new challenge carrying the error
							ci.SendMessage(MSG_SIGNON_CHALLENGE, PrepareChallenge(msg, CHALLENGE_RETRY), PARAM_NONE);
							DoServerLog(mem, 0, "Login failed", "Server delegate rejected login: " + msg);
							return;
                        }
                    }
                    
                    // If the user is already logged in, disconnect the old connection

					ClientInfo oldci = null;

					// Usernames are compared with exact, case-sensitive equality, and only the
					// first match is acted on.
					foreach (MemberInfo m in members.Values)
					{
						if (m.Username == username)
						{
							oldci = server[m.ID];
							oldci.SendMessage(MSG_WARNING, PrepareChallenge(String.Format(Strings.AlreadyLoggedIn, username), CHALLENGE_RETRY), PARAM_NONE);
							DoServerLog(m, 0, "Disconnecting", "Duplicate login (new connection " + ci.ID + ")");
							break;
						}
					}

					// The old connection is closed after the loop, so members is not changed while
					// it is being enumerated. Its close handler is what removes the old member
					// entry and its seats.
					if (oldci != null)
						oldci.Close();

					DoLog("Member " + mem.Username + " (" + mem.ID + ") signed in");
					DoServerLog(mem, 0, "Login", "");

					// Adding the entry is what routes later messages from this connection to
					// ServerDoCode.
					members.Add(ci.ID, mem);

					// Tell all connections a new member has logged in, and tell the new member about everyone else

                    server.BroadcastMessage(MSG_MEMBER_INFO, PrepareMemberInfo(mem), PARAM_NONE);
                    server.BroadcastMessage(MSG_MODIFY_MEMBER, Encoding.UTF8.GetBytes(mem.DisplayName), PARAM_STRING);

					foreach (MemberInfo m in members.Values)
					{
						if (m.ID != mem.ID)
                            ci.SendMessage(MSG_MEMBER_INFO, PrepareMemberInfo(m), PARAM_NONE);
					}

					// Tell the connection its memberID, then send games

					ci.SendMessage(MSG_SERVER_LOGIN, ClientInfo.IntToBytes(ci.ID), PARAM_INT);

					foreach (GameInfo g in games.Values)
					{
						ci.SendMessage(MSG_GAME_INFO, PrepareGameInfo(g), PARAM_NONE);
					}
				}
				catch (Exception e)
				{
					// Any exception while parsing or admitting the login sends an error naming the
					// code, then closes the connection.
					ci.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.InvalidFormat, code)), PARAM_STRING);
					ci.Close();

					Console.WriteLine(e);
				}
			}
			else
			{
				// The connection stays open after this error, so the client may still log in.
				ci.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(Strings.MustSignIn), PARAM_STRING);
			}
		}


		// Format a member list info into a ByteBuilder
		// format: IntType(member id), Int2Type(member flags), UTF8(username), UTF8(display name)

		private byte[] PrepareMemberInfo(MemberInfo mi)
		{
			// Builds four parameters in a fixed order: ID, flags, username, display name. Clients
			// read them by position, so this order must not change.
			ByteBuilder bb = new ByteBuilder(8);
            bb.AddParameter(ClientInfo.IntToBytes(mi.ID), PARAM_INT);
            bb.AddParameter(ClientInfo.UintToBytes(mi.Flags), PARAM_UINT);
            bb.AddParameter(Encoding.UTF8.GetBytes(mi.Username), PARAM_STRING);
            bb.AddParameter(Encoding.UTF8.GetBytes(mi.DisplayName), PARAM_STRING);
			return bb.Read(0, bb.Length); 
		}

		// Format a game list info into a ByteBuilder
		// format: IntType(game id), Int2Type(game flags), IntType(creator id), IntType(max players), UTF8(game type), UTF8(version), UTF8(name), IntArrayType(players), Int2ArrayType(playerflags)

		private byte[] PrepareGameInfo(GameInfo gi)
		{
            // Builds nine parameters in a fixed order. Players and PlayerFlags are parallel
            // arrays, so the flag at index i belongs to the player at index i.
            ByteBuilder bb = new ByteBuilder(12);
			bb.AddParameter(ClientInfo.IntToBytes(gi.ID), PARAM_INT);
            bb.AddParameter(ClientInfo.UintToBytes(gi.Flags), PARAM_UINT);
            bb.AddParameter(ClientInfo.IntToBytes(gi.CreatorID), PARAM_INT);
            bb.AddParameter(ClientInfo.IntToBytes(gi.MaxPlayers), PARAM_INT);
            bb.AddParameter(Encoding.UTF8.GetBytes(gi.GameType), PARAM_STRING);
            bb.AddParameter(Encoding.UTF8.GetBytes(gi.Version), PARAM_STRING);
            bb.AddParameter(Encoding.UTF8.GetBytes(gi.Name), PARAM_STRING);
            bb.AddParameter(ClientInfo.IntArrayToBytes(gi.Players), PARAM_INT);
            bb.AddParameter(ClientInfo.UintArrayToBytes(gi.PlayerFlags), PARAM_UINT);
            return bb.Read(0, bb.Length); 
		}

        /// <summary>
        /// Method to create a new game pending player seating.
        /// </summary>
		/// <param name="cid">Player ID of creator of this game (or -1 if server-side)</param>
		/// <param name="maxplayers">Maximum number of players the game will allow.</param>
		/// <param name="gametype">String ID of the game type.</param>
		/// <param name="version">Game type version.</param>
		/// <param name="flags">Flags, i.e., if the game requires a password to join.</param>
		/// <param name="name">User-assigned string name of this instance of this game.</param>
		/// <param name="pwd">Optional password.</param>
        /// <returns>GameInfo object.</returns>
		public GameInfo CreateGame(int cid, int maxplayers, string gametype, string version, uint flags, string name, string pwd)
		{
			GameInfo gi = new GameInfo();
            // Post-increment: the first game gets 1000 and the counter moves on to 1001.
            gi.ID = nextGameID++;
            gi.CreatorID = cid;
			gi.MaxPlayers = maxplayers;
            gi.GameType = gametype;
            gi.Version = version;
            gi.Flags = flags;
			gi.Name = name;
            gi.Password = pwd;
            // A negative creator ID marks a server-side game, which starts with no players. A
            // client-created game seats its creator at index 0 with player flag 1, the value
            // RemovePlayerFromGame ORs into a new creator's flags.
            gi.Serverside = cid < 0;

            if (gi.Serverside)
            {
                gi.Players = new int[0];
                gi.PlayerFlags = new uint[0];
            }
            else
            {
                gi.Players = new int[] { cid };
                gi.PlayerFlags = new uint[] { 1 };
            }
            
            // Game stays null for client-run games. CreateServersideGame fills it in after this
            // method returns.
            gi.Game = null;

			// Indexer assignment rather than Add, so an entry already stored under the same ID
			// would be replaced instead of throwing.
			games[gi.ID] = gi;

			// Every connection hears of the new game. For a server-side game this happens before
			// its game object exists.
			server.BroadcastMessage(MSG_GAME_INFO, PrepareGameInfo(gi), PARAM_NONE);

			return gi;
		}

        /// <summary>
        /// Creates a new game with a game class from the server side.
        /// </summary>
        public GameInfo CreateServersideGame(IServersideGameType gametype, int maxplayers, uint flags, string name, string pwd)
        {
            // A creator of -1 makes CreateGame treat the game as server-side. The type's URL
            // becomes GameType, so game type data for it is keyed by that URL.
            GameInfo gi = CreateGame(-1, maxplayers, gametype.URL, gametype.Version, flags, name, pwd);
            // The game object reaches the lobby through a ServerLobbyProxy. The proxy is passed to
            // CreateGame and also assigned to Lobby, and only then is Initialise called.
            ServerLobbyProxy proxy = new ServerLobbyProxy(this);
            gi.Game = gametype.CreateGame(proxy, gi);
            gi.Game.Lobby = proxy;
            gi.Game.Initialise();
            return gi;
        }

		// Remove a player from a game, and possibly close the game

		public void RemovePlayerFromGame(int mem, GameInfo gi)
		{
            // A client-run game with one player or none left is closed rather than shrunk.
            // Server-side games stay open even when they empty.
            if (!gi.Serverside && gi.Players.Length <= 1)
			{
                CloseGame(gi);
                return;
            }

            // The server-side game object is told of the departure before the seat is removed.
            if (gi.Serverside)
                gi.Game.Left(mem);

			// Callers check MemberInGame first, so mem appears once and the copy fills exactly
			// Length-1 slots. For example, Players {5,7,9} without 7 becomes {5,9}, with the flags
			// kept in matching order.
			int[] newplayers = new int[gi.Players.Length - 1];
			uint[] newflags = new uint[gi.Players.Length - 1];

			int j = 0;
			for (int i = 0; i < gi.Players.Length; ++i)
				if (gi.Players[i] != mem)
				{
					newplayers[j] = gi.Players[i];
					newflags[j++] = gi.PlayerFlags[i];
				}

			gi.Players = newplayers;
			gi.PlayerFlags = newflags;

			// If the creator leaves, the first remaining player becomes creator and gets flag bit
			// 1 ORed into their flags.
			if (mem == gi.CreatorID)
			{
				gi.CreatorID = gi.Players[0];
				gi.PlayerFlags[0] |= 1;
			}
			
			games[gi.ID] = gi;

			DoLog("Removed " + mem + " from game " + gi.ID + ", creator is now " + gi.CreatorID);
			DoServerLog(mem, gi.ID, "Left Game", "");

			// The shrunken game record is rebroadcast to every connection.
			server.BroadcastMessage(MSG_GAME_INFO, PrepareGameInfo(gi), PARAM_NONE);
		}

		// Clean up after and close a game

		public void CloseGame(GameInfo gi)
		{
			DoLog("Game " + gi.Name + " (" + gi.ID + ") closed");
            DoServerLog("[Internal]", gi.ID, "Closed Game", "");

            // The server-side game object is closed before the entry is removed and clients are
            // told.
            if (gi.Serverside)
                gi.Game.Close();

            games.Remove(gi.ID);
			// Clients receive only the closed game's ID.
			server.BroadcastMessage(MSG_CLOSE_GAME, ClientInfo.IntToBytes(gi.ID), PARAM_INT);
		}

        /// <summary>
        /// Adds a member to a game and tells everyone about the change.
        /// </summary>
        /// <param name="gi">Game to add the member to.</param>
        /// <param name="caller">Connection that receives an error, or the start notice if the game is already running.</param>
        /// <param name="id">Member ID to add.</param>
        /// <param name="flags">Player flags of the new player in this game.</param>
		public void AddToGame(GameInfo gi, ClientInfo caller, int id, uint flags)
		{
			// The new arrays are filled while scanning for a duplicate. If id is already seated,
			// the caller gets Strings.AlreadyJoined and the game is left unchanged.
			int[] newplayers = new int[gi.Players.Length + 1];
			uint[] newflags = new uint[gi.PlayerFlags.Length + 1];

			for (int i = 0; i < gi.Players.Length; ++i)
			{
				if (gi.Players[i] == id)
				{
					caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(Strings.AlreadyJoined), PARAM_STRING);
					return;
				}
				newplayers[i] = gi.Players[i];
				newflags[i] = gi.PlayerFlags[i];
			}

			// The new player goes at the end, so the creator keeps index 0.
			newplayers[gi.Players.Length] = id;
			newflags[gi.Players.Length] = flags;
			gi.Players = newplayers;
			gi.PlayerFlags = newflags;

			DoServerLog(id, gi.ID, "Added to game", "");
			server.BroadcastMessage(MSG_GAME_INFO, PrepareGameInfo(gi), PARAM_NONE);

			// A player joining a game already marked started is sent MSG_START_GAME at once, with
			// the game ID and its current flags cast to int.
			if ((gi.Flags & GAME_FLAG_STARTED) != 0)
				caller.SendMessage(MSG_START_GAME, PrepareTwoIDs(gi.ID, (int)gi.Flags), PARAM_NONE);
		}

        /// <summary>
        /// Called when a user issues a command in the chat stream.
        /// </summary>
        public event ServerCommandEvent ProcessCommand;

		// Process client messages

		private bool ServerDoCode(ClientInfo caller, MemberInfo mem, uint code, byte[] bytes, int len)
		{
            // Starts false and is set for MSG_RESYNCH_REQUEST and MSG_SET_DISPLAY_NAME.
            // ProcessCode's answer is ORed in. ClientReadMessage does not use the returned value.
            bool remotehandler = false;

			// p reads the request's parameters in order, with pos moving past each one. bb
			// collects the reply in the cases that build one.
			ByteBuilder p = new ByteBuilder(bytes, 0, len);
			ByteBuilder bb = new ByteBuilder();
			int pos = 0;

			try
			{
				DoLog(mem.Username + " sent a message " + code.ToString("X8"));

                // Codes not listed here pass through the switch untouched and are left to
                // ProcessCode.
                switch (code)
                {
                    case MSG_RESYNCH_REQUEST:
                        remotehandler = true;
                        break;
					case MSG_SET_DISPLAY_NAME:
						// The username does not change, only the display name. The new record is
						// sent to every connection.
						mem.DisplayName = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
						server.BroadcastMessage(MSG_MEMBER_INFO, PrepareMemberInfo(mem), PARAM_NONE);
                        remotehandler = true;
						DoServerLog(mem, 0, "Change Name", "New display name: " + mem.DisplayName);
						break;
					case MSG_CREATE_GAME: 
					{
						// The creator is always the sender. The payload gives max players, type,
						// version, flags, name and password, in that order.
						int memid = mem.ID;
						int maxplayers = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						string gametype = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
						string version = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
						uint flags = (uint)ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						string name = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
						string pass = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);

						GameInfo gi = CreateGame(memid, maxplayers, gametype, version, flags, name, pass);

                        DoLog("New game " + gi.Name + " created by " + mem.Username);
						DoServerLog(mem, gi.ID, "Create Game", gi.Name + ": " + gi.GameType);
						break;
					}
					case MSG_CHANGE_GAME_RULES: 
					{
						// Only the creator may change the rules. Max players, flags, name and
						// password are all replaced together, so a client that wants to keep one
						// must send it again.
						int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        GameInfo gi = (GameInfo)games[gameid];

                        if (gi == null)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                            break;
                        }

                        if (gi.CreatorID != mem.ID)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Modify, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

						gi.MaxPlayers = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        uint flags = (uint)ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						gi.Flags = flags;
						gi.Name = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
						gi.Password = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
                        
						server.BroadcastMessage(MSG_GAME_INFO, PrepareGameInfo(gi), PARAM_NONE);
						DoServerLog(mem, gi.ID, "Modify Game", gi.Name + ": Max players " + gi.MaxPlayers + ", Flags " + flags.ToString("X8") + ", Password " + (String.IsNullOrEmpty(gi.Password) ? "none" : "set"));
						break;
					}
                    case MSG_MODIFY_GAME_FLAGS:
                        {
                            int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                            GameInfo gi = (GameInfo)games[gameid];

                            if (gi == null)
                            {
                                caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                                break;
                            }

                            if (gi.CreatorID != mem.ID)
                            {
                                caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Modify, Strings.Game, gameid)), PARAM_STRING);
                                break;
                            }

                            // Flags are replaced whole, not ORed, so this message can clear
                            // GAME_FLAG_STARTED as well as set locked or closed.
                            uint flags = gi.Flags = (uint)ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);

                            DoServerLog(mem, gi.ID, "Modify Game Flags", flags.ToString("X8"));
                            server.BroadcastMessage(MSG_GAME_INFO, PrepareGameInfo(gi), PARAM_NONE);
                            break;
                        }

					case MSG_ADMINISTRATIVE_COMMAND:
					{
						string command = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);

						if ((mem.Flags & MEMBER_FLAG_ADMIN) != 0)
						{
							if (AdminCommand != null)
								AdminCommand(this, mem, command);
						}
						else
						{
							caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(Strings.AdminOnly), PARAM_STRING);
						}
						break;
					}
                    case MSG_CHANGE_MEMBER_FLAGS:
					{
						// memid names the player whose per-game flags change, and gameid names the
						// game.
						int memid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						// Only the low 16 bits of the request are used. For example, 0x12345678
						// becomes 0x5678.
						uint newflags = (uint)(0xFFFF & ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4));

						DoLog("Member " + memid + " changing flags in game " + gameid + " to " + newflags);
						DoServerLog(mem, gameid, "Set Game Flags", newflags.ToString("X8"));


						GameInfo gi = (GameInfo)games[gameid];

                        if (gi == null)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                            break;
                        }

                        // The creator may change any player's flags. Any other member may change
                        // only their own.
                        if (gi.CreatorID != mem.ID && memid != mem.ID)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Modify, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

                        for (int i = 0; i < gi.Players.Length; i++)
						{
							if (gi.Players[i] == memid)
							{
								// The upper 16 bits of the stored flags are kept and the low 16
								// replaced. For example, old 0x00010001 with new 0x0002 gives
								// 0x00010002. If memid is not seated nothing changes, but the game
								// info is still broadcast.
								gi.PlayerFlags[i] = (gi.PlayerFlags[i] & 0xFFFF0000) | newflags;
								break;
							}
						}

                        // Notify everyone of the modified flags
                        server.BroadcastMessage(MSG_GAME_INFO, PrepareGameInfo(gi), PARAM_NONE);
						break;
					}
                    case MSG_PASS_TO_MEMBER:
                    {
                        // The bytes after the two ints are forwarded unchanged under bcode, the
                        // code chosen by the client.
                        int bcode = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						int who = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);

						// who is a member ID, which equals a connection ID, so it indexes server
						// directly. An unknown recipient is dropped without a reply.
						ClientInfo pci = server[who];

                        if (pci == null)
                            break;

						DoServerLog(mem, 0, "Pass to Member", (p.Length - pos) + " bytes to " + Member(who).Username + ", code " + bcode.ToString("X8"));
                        bb.Add(p.Read(pos, p.Length - pos));
                        pci.SendMessage((uint)bcode, bb.Read(0, bb.Length));

                        break;
                    }
                    case MSG_PASS_TO_GAME:
                    {
                        // The sender must be seated in the game. For a server-side game, the game
                        // object reads the rest of p itself, starting at pos.
                        int bcode = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						
						GameInfo gi = (GameInfo)games[gameid];

						if (gi == null)
						{
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
							break;
						}

                        if (!MemberInGame(mem.ID, gameid))
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Access, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

						DoServerLog(mem, gameid, "Pass to Game Owner", (p.Length - pos) + " bytes to " + gi.CreatorID + ", code " + bcode.ToString("X8"));
                        if (gi.Serverside)
                        {
                            gi.Game.GameMessage(mem.ID, (uint)bcode, p, pos);
                            break;
                        }

                        // For a client-run game, the creator's connection receives the game ID and
                        // the sender's ID as two int parameters, then the remaining bytes, under
                        // bcode.
                        ClientInfo pci = server[gi.CreatorID];

                        bb.AddParameter(ClientInfo.IntToBytes(gameid), PARAM_INT);
                        bb.AddParameter(ClientInfo.IntToBytes(mem.ID), PARAM_INT);
                        bb.Add(p.Read(pos, p.Length - pos));
                        pci.SendMessage((uint)bcode, bb.Read(0, bb.Length));

                        break;
                    }
                    case MSG_BROADCAST:
                    {
						if (!AllowCustomBroadcasts)
						{
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(Strings.NoCustomBroadcasts), PARAM_STRING);
							break;
						}

                        // Everything after the code parameter goes to every connection unchanged.
                        int bcode = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);

						DoServerLog(mem, 0, "Global Broadcast", (p.Length - pos) + " bytes, code " + bcode.ToString("X8"));
                        server.BroadcastMessage((uint)bcode, p.Read(pos, p.Length - pos), PARAM_NONE);

                        break;
                    }
					case MSG_GAME_BROADCAST:
					{
                        int bcode = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        // posbytes marks the start of the game ID parameter, so the forwarded
                        // payload keeps the game ID in front of the rest.
                        int posbytes = pos;
						int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);

                        DoLog("Broadcasting " + bcode.ToString("X8") + " within game " + gameid);

                        if (!MemberInGame(mem.ID, gameid))
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.BroadcastTo, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

						DoServerLog(mem, gameid, "Game Broadcast", (p.Length - pos) + " bytes, code " + bcode.ToString("X8"));
                        GameBroadcast(gameid, (uint)bcode, p.Read(posbytes, p.Length-posbytes), PARAM_NONE);

                        break;
					}
                    case MSG_JOIN_REQUEST_RESPONSE:
                    {
                        // Fields are read in order: requester, memid, game, success flag, message.
                        // Only the game's creator may answer a join request.
                        int requester = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        int memid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						bool success = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4) != 0;
						string msg = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);

						GameInfo gi = (GameInfo)games[gameid];
						ClientInfo pci = server[requester];

                        if (gi == null)
						{
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
							break;
						}

						if (gi.CreatorID != mem.ID)
						{
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Modify, Strings.Game, gameid)), PARAM_STRING);
							break;
						}

						if (pci == null)
							break;

						// An approved requester is seated with player flags 0, and the refreshed
						// game info goes to everyone. Whether approved or not, the requester then
						// gets MSG_JOIN_RESPONSE with ACK or NAK and the creator's message.
						if (success)
							AddToGame(gi, pci, requester, 0);

						DoServerLog(mem, gameid, "Join Request Response", (success ? "Allowed" : "Denied") + ": " + msg);

						pci.SendMessage(MSG_JOIN_RESPONSE, PrepareResponse(mem.ID, memid, success ? RESPONSE_ACK : RESPONSE_NAK, msg), PARAM_NONE);
						break;
					}
					case MSG_CHAT:
					{
						// Payload order is scope, from, text, to. The to field is passed as the
						// game to GameBroadcast for game chat, and is logged as the game for every
						// scope.
						int scope = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						int from = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						string text = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);

						int to = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);

						DoLog("Chat from " + caller.ID + " to " + from + ": " + text);
						DoServerLog(mem, to, "Chat", "Scope " + scope + ". " + text);

						// A leading '/' makes the text a command and it is never relayed as chat.
						// The text left by nextword goes to ProcessCommand, which may replace
						// result. The sender gets result when a handler returns true, and
						// Strings.UnknownCommand otherwise.
						if (text.Length > 0 && text[0] == '/')
						{
							string command = nextword(ref text);
							string result = "Command " + command + " successful.";
                            if (ProcessCommand != null && ProcessCommand(this, mem, to, command, text, ref result))
                                caller.SendMessage(MSG_SYSTEM_MESSAGE, Encoding.UTF8.GetBytes(result), PARAM_STRING);
							else
                                caller.SendMessage(MSG_SYSTEM_MESSAGE, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownCommand, command)), PARAM_STRING);
							break;
						}
						
						// The outgoing chat names caller.ID as its sender, whatever the from field
						// said.
						byte[] msg = PrepareChat(scope, caller.ID, text, to);

						switch (scope)
						{
						case CHAT_SERVER:
							server.BroadcastMessage(MSG_CHAT, msg, PARAM_NONE);
							break;

						case CHAT_GAME:
							GameBroadcast(to, MSG_CHAT, msg, PARAM_NONE);
							break;

						// For private scope, the connection looked up from the second payload
						// field receives the message. If no connection is found, the sender gets
						// Strings.UnknownMember.
						case CHAT_PRIVATE:
							ClientInfo pci = server[from];
							if (pci != null)
								pci.SendMessage(MSG_CHAT, msg, PARAM_NONE);
							else
                                caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownMember, from)), PARAM_STRING);
							break;

						default:
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.InvalidParameter, code, "Chat Scope", scope)), PARAM_STRING);
							break;
						}
						break;
					}
					case MSG_SET_GAME_TYPE_DATA: 
					{
						int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);

						GameInfo gi = (GameInfo)games[gameid];

						if (gi == null)
						{
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
							break;
						}

                        if (gi.CreatorID != mem.ID)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Modify, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

						// After the game ID come a flags int and then name/value pairs, read until
						// p runs out. Each value is stored as its whole Parameter, type included,
						// under the game's type.
						uint flags = (uint)ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        bool broadcast = (flags & DATA_FLAG_BROADCAST) != 0;
                        
                        // retstart marks the first pair, so the broadcast below can resend exactly
                        // the pairs.
                        int retstart = pos;
						while (pos < p.Length)
						{
							string paramname = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
							Parameter param = p.GetParameter(ref pos);

							if (GameTypeData[gi.GameType] == null)
								GameTypeData[gi.GameType] = new Hashtable();

							(GameTypeData[gi.GameType] as Hashtable)[paramname] = param;
							DoLog("Saved data under " + paramname + " for gametype " + gi.GameType + ": " + ByteBuilder.FormatParameter(param));
							DoServerLog(mem, 0, "Save GameType Data", gi.GameType + " (broadcast " + (broadcast ? "ON" : "off") + "): " +
                                paramname + " -> " + ByteBuilder.FormatParameter(param));
						}

                        // Each game of the same type, this one included, gets a
                        // MSG_SET_GAME_TYPE_DATA holding its own ID followed by the pairs.
                        if (broadcast)
                        {
                            foreach (GameInfo g in games.Values)
                            {
                                if (g.GameType == gi.GameType)
                                {
                                    ByteBuilder sendbb = new ByteBuilder();
                                    sendbb.AddParameter(ClientInfo.IntToBytes(g.ID), PARAM_INT);
                                    sendbb.Add(p.Read(retstart, p.Length - retstart));
                                    GameBroadcast(g.ID, MSG_SET_GAME_TYPE_DATA, sendbb.Read(0, sendbb.Length), PARAM_NONE);
                                }
                            }
                        }

						break;
					}

                    case MSG_GAME_TYPE_DATA:
                    {
                        int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
						GameInfo gi = (GameInfo)games[gameid];

						if (gi == null)
						{
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
							break;
						}

                        Hashtable table = GameTypeData[gi.GameType] as Hashtable;
						if (table == null)
						{
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoData, Strings.GameType, gi.GameType)), PARAM_STRING);
							break;
						}

						// The reply starts with the game ID, then each requested name and its
						// stored Parameter. A name with nothing stored yields an empty PARAM_NONE
						// value plus a separate warning, so the reply has one value per name.
						bb.AddParameter(ClientInfo.IntToBytes(gi.ID), PARAM_INT);
						while (pos < p.Length)
						{
							string param = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
							bb.AddParameter(Encoding.UTF8.GetBytes(param), PARAM_STRING);

							Parameter data = (Parameter)(table[param] ?? new Parameter(new byte[0], PARAM_NONE));
                            if (data.Type == PARAM_NONE)
                                caller.SendMessage(MSG_WARNING, Encoding.UTF8.GetBytes(String.Format(Strings.NoData, Strings.Parameter, param)), PARAM_STRING);

							DoLog("Got data under " + param + " for gametype " + gi.GameType + ": " + ByteBuilder.FormatParameter(data));
							DoServerLog(mem, gameid, "Read GameType Data", param + " -> " + ByteBuilder.FormatParameter(data));
							bb.AddParameter(data);
						}
                        caller.SendMessage(MSG_GAME_TYPE_DATA, bb.Read(0, bb.Length), PARAM_NONE);
                        break;
                    }

					case MSG_FIND_GAME_TYPE:
					{
						// typeinfo defaults to an empty array, so the reply always carries three
						// parameters even with no FindGameType handler.
						byte[] typeinfo = new byte[0];

						string gametype = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
						string gameversion = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
						
						if (FindGameType != null)
						{
							typeinfo = FindGameType(this, gametype, gameversion);
						}
						
						bb.AddParameter(Encoding.UTF8.GetBytes(gametype), PARAM_STRING);
						bb.AddParameter(Encoding.UTF8.GetBytes(gameversion), PARAM_STRING);
						bb.AddParameter(typeinfo, PARAM_BYTES);
						caller.SendMessage(MSG_GAME_TYPE_INFO, bb.Read(0, bb.Length));
						break;
					}

                    case MSG_JOIN_GAME:
                    {
                        // reqid comes from the client. It is echoed back in each MSG_JOIN_RESPONSE
                        // and forwarded to the creator of a client-run game.
                        int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        int reqid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        string pass = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);

                        DoServerLog(mem, gameid, "Request Join Game", "Password " + (String.IsNullOrEmpty(pass) ? "not given" : "given"));

                        GameInfo gi = (GameInfo)games[gameid];

                        if (gi == null)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                            break;
                        }

                        // Checks run in this order: already joined, full, closed, then password. A
                        // full game therefore reports GameFull even if it is also closed or
                        // locked.
                        if (Array.IndexOf(gi.Players, mem.ID) >= 0)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(Strings.AlreadyJoined), PARAM_STRING);
                            break;
                        }

                        // For example, MaxPlayers 4 with 4 seated is refused. With 3 seated the
                        // join goes on to the next check.
                        if (gi.Players.Length >= gi.MaxPlayers)
                        {
                            caller.SendMessage(MSG_JOIN_RESPONSE, PrepareResponse(gi.CreatorID, reqid, RESPONSE_NAK, Strings.GameFull), PARAM_NONE);
                            break;
                        }

                        if ((gi.Flags & GAME_FLAG_CLOSED) != 0)
                        {
                            caller.SendMessage(MSG_JOIN_RESPONSE, PrepareResponse(gi.CreatorID, reqid, RESPONSE_NAK, Strings.GameClosed), PARAM_NONE);
                            break;
                        }

                        if ((gi.Flags & GAME_FLAG_LOCKED) != 0)
                        {
                            DoLog("Attempting to join locked game " + gi.ID);
                            // The password is compared only when the locked bit is set. Unlocked
                            // games ignore it.
                            if (pass != gi.Password)
                            {
                                caller.SendMessage(MSG_JOIN_RESPONSE, PrepareResponse(gi.CreatorID, reqid, RESPONSE_NAK, Strings.GameLocked), PARAM_NONE);
                                break;
                            }
                        }

                        // A server-side game decides through CanJoin. On success the ACK is sent
                        // first, then the member is seated with player flag 1, then the game
                        // object is told through Joined.
                        if (gi.Serverside)
                        {
                            string reason;
                            if (gi.Game.CanJoin(mem.ID, reqid, pass, out reason))
                            {
                                caller.SendMessage(MSG_JOIN_RESPONSE, PrepareResponse(gi.CreatorID, reqid, RESPONSE_ACK, reason), PARAM_NONE);
                                AddToGame(gi, caller, mem.ID, 1);
                                gi.Game.Joined(mem.ID);
                            }
                            else
                            {
                                caller.SendMessage(MSG_JOIN_RESPONSE, PrepareResponse(gi.CreatorID, reqid, RESPONSE_NAK, reason), PARAM_NONE);
                            }
                            break;
                        }

                        // Ask the game's creator to accept or deny the request
                        ClientInfo pci = server[gi.CreatorID];
                        if (pci == null)
                            break;

                        bb.AddParameter(ClientInfo.IntToBytes(reqid), PARAM_INT);
                        bb.AddParameter(ClientInfo.IntToBytes(mem.ID), PARAM_INT);
                        bb.AddParameter(ClientInfo.IntToBytes(gi.ID), PARAM_INT);
                        pci.SendMessage(MSG_JOIN_GAME, bb.Read(0, bb.Length), PARAM_NONE);
                        break;
                    }

                    case MSG_LEAVE_GAME:
                    {
                        int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        DoServerLog(mem, gameid, "Leave Game", "");

                        GameInfo gi = (GameInfo)games[gameid];

                        if (gi == null)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                            break;
                        }

                        if (!MemberInGame(mem.ID, gi.ID))
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Access, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

                        // The confirmation goes out after removal. If this was the last player of
                        // a client-run game, the game is already closed, but gi still holds its
                        // name.
                        RemovePlayerFromGame(mem.ID, gi);
                        caller.SendMessage(MSG_LEAVE_GAME, PrepareIDAndString(gi.ID, String.Format(Strings.LeaveGame, gi.Name)), PARAM_NONE);
                        break;
                    }

                    case MSG_CLOSE_GAME:
                    {
                        int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        DoServerLog(mem, gameid, "Close Game", "");

                        GameInfo gi = (GameInfo)games[gameid];

                        if (gi == null)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                            break;
                        }

                        if (gi.CreatorID != mem.ID)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Close, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

                        // Only the creator may close a game. Players learn of it through the
                        // MSG_CLOSE_GAME broadcast in CloseGame.
                        CloseGame(gi);
                        break;
                    }

                    case MSG_SET_MEMBER_FLAGS:
                    {
                        // Members may change only the low 16 bits of their own flags; the upper
                        // half, MEMBER_FLAG_ADMIN included, is kept. For example, flags 0x00010003
                        // with request 0xFFFF0004 become 0x00010004.
                        uint oldflags = mem.Flags & 0xFFFF0000;
                        uint newflags = (uint)(0xFFFF & ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4));
                        mem.Flags = newflags | oldflags;

                        DoServerLog(mem, 0, "Set Player Flags", newflags.ToString("X8"));
                        server.BroadcastMessage(MSG_MEMBER_INFO, PrepareMemberInfo(mem), PARAM_NONE);
                        // For each game the member plays in, every player there gets a
                        // MSG_MEMBER_GAMES_UPDATE holding only that game's ID.
                        PlayerGamesBroadcast(mem.ID, MSG_MEMBER_GAMES_UPDATE, new byte[0], PARAM_NONE, true);
                        break;
                    }

                    case MSG_START_GAME:
                    {
                        int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        // GAME_FLAG_STARTED is always added to the client's flags, and the result
                        // is ORed into the game's flags, so starting never clears a flag.
                        uint flags = GAME_FLAG_STARTED | (uint)ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);

                        GameInfo gi = (GameInfo)games[gameid];

                        if (gi == null)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                            break;
                        }

                        if (gi.CreatorID != mem.ID)
                        {
                            caller.SendMessage(MSG_GAME_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Modify, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

                        if ((gi.Flags & GAME_FLAG_STARTED) != 0)
                        {
                            caller.SendMessage(MSG_GAME_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.AlreadyInProgress, Strings.Game, gi.Name)), PARAM_STRING);
                            break;
                        }

                        gi.Flags |= flags;
                        DoServerLog(mem, gameid, "Start Game", "Flags: " + flags.ToString("X8"));
                        server.BroadcastMessage(MSG_GAME_INFO, PrepareGameInfo(gi), PARAM_NONE);
                        // Players receive the original request payload, game ID then flags, under
                        // MSG_START_GAME.
                        GameBroadcast(gi.ID, MSG_START_GAME, p.Read(0, p.Length), PARAM_NONE);
                        break;
                    }

                    case MSG_SET_GAME_DATA:
                    {
                        int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        GameInfo gi = (GameInfo)games[gameid];

                        if (gi == null)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                            break;
                        }

                        if (gi.CreatorID != mem.ID)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Modify, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

                        // Pairs go into this game's own Data table, which is created on first use.
                        // Unlike game type data, they are always rebroadcast to the players, using
                        // the whole original payload.
                        while (pos < p.Length)
                        {
                            string paramname = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);
                            Parameter param = p.GetParameter(ref pos);

                            if (gi.Data == null)
                                gi.Data = new Hashtable();

                            (gi.Data as Hashtable)[paramname] = param;
                            DoLog("Saved data under " + paramname + " for game " + gi.ID + ": " + ByteBuilder.FormatParameter(param));
                            DoServerLog(mem, gameid, "Save Game Data", paramname + " -> " + ByteBuilder.FormatParameter(param));
                        }

                        GameBroadcast(gi.ID, MSG_SET_GAME_DATA, p.Read(0, p.Length), PARAM_NONE);
                        break;
                    }

                    case MSG_GAME_DATA:
                    {
                        int gameid = ClientInfo.GetInt(p.GetParameter(ref pos).content, 0, 4);
                        GameInfo gi = (GameInfo)games[gameid];

                        if (gi == null)
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.UnknownGame, gameid)), PARAM_STRING);
                            break;
                        }

                        if (!MemberInGame(mem.ID, gi.ID))
                        {
                            caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoRight, Strings.Access, Strings.Game, gameid)), PARAM_STRING);
                            break;
                        }

                        // Only seated members may read. A game with no stored data gets
                        // MSG_GAME_ERROR instead of a reply.
                        Hashtable table = gi.Data as Hashtable;
                        if (table == null)
                        {
                            caller.SendMessage(MSG_GAME_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.NoData, Strings.Game, gi.Name)), PARAM_STRING);
                            break;
                        }

                        // Reply layout is the same as for game type data: the game ID first, then
                        // a name and value for each requested name, with missing names sent as
                        // empty PARAM_NONE values.
                        bb.AddParameter(ClientInfo.IntToBytes(gi.ID), PARAM_INT);
                        while (pos < p.Length)
                        {
                            string param = Encoding.UTF8.GetString(p.GetParameter(ref pos).content);

                            Parameter data = (Parameter)(table[param] ?? new Parameter(new byte[0], PARAM_NONE));
                            if (data.Type == PARAM_NONE)
                                caller.SendMessage(MSG_WARNING, Encoding.UTF8.GetBytes(String.Format(Strings.NoData, Strings.Parameter, param)), PARAM_STRING);

                            DoLog("Got data under " + param + " for game " + gi.Name + ": " + ByteBuilder.FormatParameter(data));
                            DoServerLog(mem, gameid, "Read Game Data", param + " -> " + ByteBuilder.FormatParameter(data));
                            bb.AddParameter(Encoding.UTF8.GetBytes(param), PARAM_STRING);
                            bb.AddParameter(data);
                        }
                        caller.SendMessage(MSG_GAME_DATA, bb.Read(0, bb.Length), PARAM_NONE);
                        break;
                    }
                }

				// ProcessCode runs for every code after the switch, including codes already
				// handled above, unless an exception was thrown earlier.
				if (ProcessCode != null)
                    remotehandler |= ProcessCode(this, mem, code, bytes, len);
            }
            catch (ArgumentException e)
            {
                // An ArgumentException sends an error naming the code with the exception text,
                // then closes the connection.
                caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes(String.Format(Strings.InvalidFormat, code, e.ToString()) ), PARAM_STRING);
                Console.WriteLine(e);
                caller.Close();
            }
			catch (Exception e)
			{
                // Any other exception is reported to the client as an internal error, logged to
                // the console with the code, and also closes the connection.
                caller.SendMessage(MSG_ERROR, Encoding.UTF8.GetBytes("Internal server error: " + e), PARAM_STRING);
				Console.WriteLine("Error in code " + code.ToString("X8") + ": " + e);
                caller.Close();
			}

            return remotehandler;
        }

        /// <summary>
        /// Broadcasts a message to all players in a game.
        /// </summary>
        /// <param name="gameid">Game ID to send the message to.</param>
        /// <param name="code">Message code.</param>
        /// <param name="msgbytes">Byte array contents of the message.</param>
        /// <param name="paramType">Parameter type the message is sent with.</param>
        public void GameBroadcast(int gameid, uint code, byte[] msgbytes, byte paramType)
        {
            // Unknown game IDs are ignored, and players whose connection cannot be found are
            // skipped.
            GameInfo gi = (GameInfo)games[gameid];

            if (gi == null)
                return;

            foreach (int id in gi.Players)
            {
                ClientInfo ci = server[id];
                if (ci != null)
                    ci.SendMessage(code, msgbytes, paramType);
            }
        }

        /// <summary>
        /// Broadcasts a message to all players of all games a member is playing in.
        /// </summary>
        /// <param name="playerid">Player ID to find games for.</param>
        /// <param name="code">Message code.</param>
        /// <param name="msgbytes">Message contents.</param>
        /// <param name="paramType">If not zero, the contents are added as a parameter of this type.</param>
        /// <param name="addGameID">If this is true, each player on the game will get the message with the game's ID.</param>
        public void PlayerGamesBroadcast(int playerid, uint code, byte[] msgbytes, byte paramType, bool addGameID)
        {
            // For each game the member is in, every player there gets a separately built copy. A
            // player sharing two games with the member receives it twice, once per game ID.
            foreach (GameInfo g in games.Values)
            {
                if (MemberInGame(playerid, g.ID))
                {
                    foreach (int playerID in g.Players)
                    {
                        ByteBuilder bb = new ByteBuilder();

                        if (addGameID)
                            bb.AddParameter(ClientInfo.IntToBytes(g.ID), PARAM_INT);

                        if (paramType != PARAM_NONE)
                            bb.AddParameter(msgbytes, paramType);
                        else
                            bb.Add(msgbytes);

                        ClientInfo ci = server[playerID];
                        if (ci != null)
                            ci.SendMessage(code, bb.Read(0, bb.Length), PARAM_NONE);
                    }
                }
            }
        }
	}
}
