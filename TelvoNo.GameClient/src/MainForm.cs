using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using TelvoNo.Components;
using TelvoNo.Net.Games;

namespace TelvoNo.GameClient
{
	/// <summary>
	/// The client's main window: members, games, the chat, and creating, joining and leaving games.
	/// </summary>
	public class MainForm : Form
	{
		private const int CHAT_SERVER = 1;
		private const int MAX_PLAYERS = 16;
		private const uint MSG_WARNING = 0x7272FFFE;
		private const uint MSG_ERROR = 0x7272FFFF;

		private ClientLobby lobby;
		private ArrayList gameTypes = new ArrayList();
		private ArrayList gameIDs = new ArrayList();
		private PluginLoader loader;
		private LineEditor members = new LineEditor();
		private LineEditor games = new LineEditor();
		private LineEditor chat = new LineEditor();
		private TextBox chatEntry = new TextBox();
		private ComboBox types = new ComboBox();
		private TextBox gameName = new TextBox();
		private TextBox password = new TextBox();
		private Button create = new Button();
		private Button join = new Button();
		private Button leave = new Button();

		/// <summary>
		/// Loads the game types in the folder and makes the lobby; Lobby.Connect then signs in.
		/// </summary>
		public MainForm(string gameTypesFolder)
		{
			Text = "TelvoNo Game Client";
			ClientSize = new Size(520, 400);
			Place(members, 5, 5, 120, 200);
			Place(games, 130, 5, 385, 170);
			games.Selectable = games.ShowSelection = true;
			Place(types, 130, 180, 110, 20);
			types.DropDownStyle = ComboBoxStyle.DropDownList;
			Place(gameName, 245, 180, 90, 20);
			Place(password, 340, 180, 60, 20);
			password.PasswordChar = '*';
			Place(create, 405, 180, 110, 22);
			create.Text = "Create game";
			create.Click += new EventHandler(CreateClick);
			Place(join, 130, 205, 110, 22);
			join.Text = "Join game";
			join.Click += new EventHandler(JoinClick);
			Place(leave, 245, 205, 110, 22);
			leave.Text = "Leave game";
			leave.Click += new EventHandler(LeaveClick);
			Place(chat, 5, 235, 510, 135);
			chat.BottomAligned = true;
			Place(chatEntry, 5, 375, 510, 20);
			chatEntry.KeyDown += new KeyEventHandler(ChatEntryKeyDown);

			GameTypeInfo.LoadGameTypes(gameTypes, chat, gameTypesFolder);
			// Game types are added to gameTypes and to the types box in the same order, so in
			// CreateClick the selected index picks the matching GameTypeInfo.
			foreach (GameTypeInfo gti in gameTypes)
			{
				chat.AddLine(Color.White, "Loaded game type " + gti.ShortString);
				types.Items.Add(gti.ShortString);
			}
			if (types.Items.Count > 0)
				types.SelectedIndex = 0;

			lobby = new ClientLobby();
			lobby.MakeGame = new CreateGameHandler(MakeGame);
			lobby.Message += new LobbyTextEvent(LobbyMessage);
			lobby.Chat += new ChatEvent(LobbyChat);
			lobby.Changed += new LobbyChangedEvent(LobbyChanged);
		}

		public ClientLobby Lobby { get { return lobby; } }

		private void Place(Control c, int x, int y, int w, int h)
		{
			c.Location = new Point(x, y);
			c.Size = new Size(w, h);
			Controls.Add(c);
		}

		/// <summary>
		/// Makes the game from the loaded type with the game's URL, in this domain so that its window gets events.
		/// </summary>
		private IGame MakeGame(ClientLobby l, GameInfo gi)
		{
			foreach (GameTypeInfo gti in gameTypes)
			{
				if (gti.URL != gi.GameType)
					continue;
				// One loader is made on first use and then reused; SetAssembly points it at the
				// matching type's file for each game.
				if (loader == null)
					loader = new PluginLoader();
				loader.SetAssembly(gti.Filename);
				return loader.GetClientsideInfo().CreateClientsideGame(l.Proxy, gi);
			}
			// With no loaded type whose URL matches, the game gets no client object, and a red
			// line says so.
			chat.AddLine(Color.Red, "No game type " + gi.GameType + " for game " + gi.Name);
			return null;
		}

		private void LobbyMessage(ClientLobby l, uint code, string text)
		{
			// MSG_ERROR lines are shown red, MSG_WARNING lines yellow, and anything else white.
			chat.AddLine(code == MSG_ERROR ? Color.Red : code == MSG_WARNING ? Color.Yellow : Color.White, text);
		}

		private void LobbyChat(ClientLobby l, int scope, int from, string text, int to)
		{
			MemberInfo mi = l.Member(from);
			chat.AddLine(Color.Lime, (mi == null ? from.ToString() : mi.DisplayName) + ": " + text);
		}

		private void LobbyChanged(ClientLobby l)
		{
			members.Lines.Clear();
			foreach (MemberInfo mi in l.members.Values)
				members.Lines.Add(new Line(mi.ID == l.MyID ? Color.Yellow : Color.White, mi.DisplayName));
			members.Invalidate();

			// The selection stays on the same game while the list changes, and goes with it.
			object selected = games.SelectedIndex >= 0 ? gameIDs[games.SelectedIndex] : null;
			// gameIDs is kept in step with games.Lines, so a list index gives the game's ID.
			games.Lines.Clear();
			gameIDs.Clear();
			foreach (GameInfo gi in l.games.Values)
			{
				gameIDs.Add(gi.ID);
				// Only the part after the last '/' of the type URL is shown; a URL without '/' is
				// shown whole. Bit 1 of the flags marks a locked game, the server's
				// GAME_FLAG_LOCKED.
				games.Lines.Add(new Line(Color.White, gi.Name + " (" + gi.GameType.Substring(gi.GameType.LastIndexOf('/') + 1) + " v" + gi.Version + "), " +
					gi.Players.Length + "/" + gi.MaxPlayers + " players" + ((gi.Flags & 1) != 0 ? ", locked" : "")));
			}
			// IndexOf gives -1 when the selected game is gone, which clears the selection.
			games.SelectedIndex = gameIDs.IndexOf(selected);
			games.Invalidate();
		}

		private void CreateClick(object sender, EventArgs e)
		{
			if (types.SelectedIndex < 0)
				return;
			GameTypeInfo gti = (GameTypeInfo)gameTypes[types.SelectedIndex];
			lobby.CreateGame(MAX_PLAYERS, gti.URL, gti.Version, gameName.Text, password.Text);
		}

		private void JoinClick(object sender, EventArgs e)
		{
			if (games.SelectedIndex >= 0)
				lobby.JoinGame((int)gameIDs[games.SelectedIndex], password.Text);
		}

		private void LeaveClick(object sender, EventArgs e)
		{
			// A leave request is sent only for a game this member is in.
			if (games.SelectedIndex >= 0 && lobby.MemberInGame(lobby.MyID, (int)gameIDs[games.SelectedIndex]))
				lobby.LeaveGame((int)gameIDs[games.SelectedIndex]);
		}

		private void ChatEntryKeyDown(object sender, KeyEventArgs e)
		{
			// Enter sends server chat; a line starting with '/' is a command for the server.
			if (e.KeyValue == 13 && chatEntry.Text.Length > 0)
			{
				lobby.DoChat(CHAT_SERVER, chatEntry.Text, 0);
				chatEntry.Text = "";
			}
		}
	}
}
