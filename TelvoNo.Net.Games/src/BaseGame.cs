namespace TelvoNo.Net.Games
{
	using System;
	using System.Text;
	using System.Windows.Forms;
	using TelvoNo.Net;

	/// <summary>
	/// A game type that a client can play.  The plug-in domain hands it back to the client, so it is used across AppDomains.
	/// </summary>
	public interface IGameType
	{
		string URL { get; }
		string Version { get; }
		IGame CreateClientsideGame(ClientLobbyProxy lobby, GameInfo gi);
	}

	public abstract class BaseGameType : MarshalByRefObject, IGameType
	{
		public abstract string URL { get; }
		public abstract string Version { get; }
		public abstract IGame CreateClientsideGame(ClientLobbyProxy lobby, GameInfo gi);

		/// <summary>
		/// "1.2.3" as a System.Version.
		/// </summary>
		public static Version GetVersion(string version)
		{
			return new Version(version);
		}
	}

	/// <summary>
	/// A game as the client lobby drives it.
	/// </summary>
	public interface IGame
	{
		Form SetupForm { get; set; }
		bool ProcessGameCode(ClientLobbyProxy lobby, uint code, ByteBuilder data, ref int datapos);
		void ProcessGameChat(int member, string msg, int scope);
		void StartGame();
	}

	/// <summary>
	/// Base of a client-side game: its lobby, its GameInfo, its window, and the messages every game sends.
	/// </summary>
	public class BaseGame : IGame
	{
		private const uint MSG_GAME_BROADCAST = 0x72720003;
		private const uint MSG_PASS_TO_GAME = 0x72720004;
		private const uint MSG_WISH_TO_START = 0x7272A002;
		private const uint MSG_SET_GAME_TYPE_DATA = 0x7272C000;
		private const uint MSG_START_GAME = 0x7272E004;
		private const uint MSG_SET_GAME_DATA = 0x7272E005;

		protected ClientLobbyProxy lobby;
		protected GameInfo game;
		private Form setupForm;

		public BaseGame(ClientLobbyProxy lobby, GameInfo game)
		{
			this.lobby = lobby;
			this.game = game;
		}

		public ClientLobbyProxy Lobby { get { return lobby; } }
		public GameInfo Game { get { return game; } }

		/// <summary>
		/// The game's window.
		/// </summary>
		public Form SetupForm
		{
			get { return setupForm; }
			set { setupForm = value; }
		}

		/// <summary>
		/// True when this member created the game.
		/// </summary>
		public bool OwnsGame { get { return game.CreatorID == lobby.MyID; } }

		public void SetData(string name, int value, bool gameTypeData, int flags)
		{
			SetData(name, new Parameter(ClientInfo.IntToBytes(value), 1), gameTypeData, flags);
		}

		/// <summary>
		/// Stores a value on the server: with the game, or with its game type when gameTypeData is set (flags 1 then sends it to every game of the type).  The game's state changes only when the server echoes it.
		/// </summary>
		public void SetData(string name, Parameter value, bool gameTypeData, int flags)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
			if (gameTypeData)
				bb.AddParameter(ClientInfo.IntToBytes(flags), 2);
			bb.AddParameter(Encoding.UTF8.GetBytes(name), 3);
			bb.AddParameter(value);
			lobby.SendMessage(gameTypeData ? MSG_SET_GAME_TYPE_DATA : MSG_SET_GAME_DATA, bb.Read(0, bb.Length), 0);
		}

		/// <summary>
		/// Sends a message to the game's owner, who gets it as [game id, sender id, bytes].
		/// </summary>
		public void SendToGameOwner(uint code, byte[] bytes, byte paramType)
		{
			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.UintToBytes(code), 2);
			bb.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
			if (paramType != 0)
				bb.AddParameter(bytes, paramType);
			else
				bb.Add(bytes);
			lobby.SendMessage(MSG_PASS_TO_GAME, bb.Read(0, bb.Length), 0);
		}

		/// <summary>
		/// Starts the game when all are ready; otherwise tells the players that the owner wishes to start.
		/// </summary>
		public void RequestStartGame()
		{
			ByteBuilder bb = new ByteBuilder();
			if (AllAreReady())
			{
				bb.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
				bb.AddParameter(ClientInfo.UintToBytes(0), 2);
				lobby.SendMessage(MSG_START_GAME, bb.Read(0, bb.Length), 0);
				return;
			}
			bb.AddParameter(ClientInfo.UintToBytes(MSG_WISH_TO_START), 2);
			bb.AddParameter(ClientInfo.IntToBytes(game.ID), 1);
			lobby.SendMessage(MSG_GAME_BROADCAST, bb.Read(0, bb.Length), 0);
		}

		/// <summary>
		/// Handles a message for this game; datapos is past the game id.  The base takes the start of the game.
		/// </summary>
		public virtual bool ProcessGameCode(ClientLobbyProxy lobby, uint code, ByteBuilder data, ref int datapos)
		{
			if (code != MSG_START_GAME)
				return false;
			StartGame();
			return true;
		}

		public virtual void ProcessGameChat(int member, string msg, int scope)
		{
		}

		public virtual void StartGame()
		{
		}

		/// <summary>
		/// True when every player has flag 1 (ready) set.
		/// </summary>
		public virtual bool AllAreReady()
		{
			foreach (uint flags in game.PlayerFlags)
				if ((flags & 1) == 0)
					return false;
			return true;
		}
	}
}
