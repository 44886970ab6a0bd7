/*
 * Shows the pre-game seating screen with a player list and game chat, and hosts the bidding, trick
 * and debrief panels, which are stacked over it and fill the same space. ChangeGameState hides the
 * panel of the old phase, shows the panel of the new one and then calls Update, which recolours
 * the player list and, during setup, relabels each seat's label and button. Each seat button
 * carries its seat number, or -1 for standing up, in Tag, and a click writes that value into the
 * game's MySeat.
 */
namespace TelvoNo.GameClient.GameTypes.Bridge.UI {
using System;
using System.Drawing;
using System.Windows.Forms;
using TelvoNo.Components;
using TelvoNo.Net.Games;

public class SetupForm : System.Windows.Forms.Form {
	private System.Windows.Forms.Label southLabel;
	private System.Windows.Forms.Panel gameOwnerPanel;
	private System.Windows.Forms.Label northLabel;
	private System.Windows.Forms.TextBox chatEntry;
	private System.Windows.Forms.Button northButton;
	private System.Windows.Forms.Label eastLabel;
	private System.Windows.Forms.Button southButton;
	private TelvoNo.Components.LineEditor players;
	private System.Windows.Forms.Button eastButton;
	private System.Windows.Forms.Label label;
	private System.Windows.Forms.Button westButton;
	private TelvoNo.Components.LineEditor chat;
	private System.Windows.Forms.Label label3;
	private System.Windows.Forms.Label label2;
	private System.Windows.Forms.Label westLabel;
	private System.Windows.Forms.Panel bottomPanel;
	private System.Windows.Forms.Panel setupPanel;
	private System.Windows.Forms.Button start;
	internal BidPanel bp;
	internal TrickPanel tp;
	internal DebriefPanel dp;
	private BridgeGame game;

	internal TelvoNo.Components.LineEditor Chat {
		get {
			return this.chat;
		}
	}

	/// <summary>
	/// The panels are added after InitializeComponent and each is brought to front, so all three
	/// phase panels lie above the setup panel, hidden until their phase starts.
	/// </summary>
	public SetupForm(BridgeGame bg) {
		this.game = bg;
		this.InitializeComponent();
		this.Text = "Bridge: " + bg.Lobby.Me.DisplayName + " in game " + bg.Game.Name;
		this.bp = new BidPanel(this.game);
		this.bp.Visible = false;
		this.AddPanel(this.bp);
		this.tp = new TrickPanel(this.game);
		this.tp.Visible = false;
		this.AddPanel(this.tp);
		this.dp = new DebriefPanel(this.game);
		this.dp.Visible = false;
		this.AddPanel(this.dp);
	}

	private void AddPanel(Panel p) {
		// Docked in front of the bottom panel, so it keeps to the space above it whatever size the form gets.
		p.Dock = DockStyle.Fill;
		this.Controls.Add(p);
		p.BringToFront();
	}
	
	private void InitializeComponent() {
		this.start = new System.Windows.Forms.Button();
		this.setupPanel = new System.Windows.Forms.Panel();
		this.bottomPanel = new System.Windows.Forms.Panel();
		this.westLabel = new System.Windows.Forms.Label();
		this.label2 = new System.Windows.Forms.Label();
		this.label3 = new System.Windows.Forms.Label();
		this.chat = new TelvoNo.Components.LineEditor();
		this.westButton = new System.Windows.Forms.Button();
		this.label = new System.Windows.Forms.Label();
		this.eastButton = new System.Windows.Forms.Button();
		this.players = new TelvoNo.Components.LineEditor();
		this.southButton = new System.Windows.Forms.Button();
		this.eastLabel = new System.Windows.Forms.Label();
		this.northButton = new System.Windows.Forms.Button();
		this.chatEntry = new System.Windows.Forms.TextBox();
		this.northLabel = new System.Windows.Forms.Label();
		this.gameOwnerPanel = new System.Windows.Forms.Panel();
		this.southLabel = new System.Windows.Forms.Label();
		this.setupPanel.SuspendLayout();
		this.bottomPanel.SuspendLayout();
		this.gameOwnerPanel.SuspendLayout();
		this.SuspendLayout();
		// 
		// start
		// 
		this.start.Anchor = AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Top|AnchorStyles.Bottom;
		this.start.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World);
		this.start.Location = new System.Drawing.Point(240, 0);
		this.start.Name = "start";
		this.start.Size = new System.Drawing.Size(60, 15);
		this.start.TabIndex = 1;
		this.start.Text = "Start";
		this.start.Click += new System.EventHandler(this.StartClick);
		// 
		// setupPanel
		// 
		this.setupPanel.Controls.Add(this.gameOwnerPanel);
		this.setupPanel.Controls.Add(this.eastButton);
		this.setupPanel.Controls.Add(this.eastLabel);
		this.setupPanel.Controls.Add(this.southButton);
		this.setupPanel.Controls.Add(this.southLabel);
		this.setupPanel.Controls.Add(this.westButton);
		this.setupPanel.Controls.Add(this.westLabel);
		this.setupPanel.Controls.Add(this.northButton);
		this.setupPanel.Controls.Add(this.northLabel);
		this.setupPanel.Dock = System.Windows.Forms.DockStyle.Fill;
		this.setupPanel.Location = new System.Drawing.Point(0, 0);
		this.setupPanel.Name = "setupPanel";
		this.setupPanel.Size = new System.Drawing.Size(314, 229);
		this.setupPanel.TabIndex = 12;
		// 
		// bottomPanel
		// 
		this.bottomPanel.Controls.Add(this.chatEntry);
		this.bottomPanel.Controls.Add(this.chat);
		this.bottomPanel.Controls.Add(this.players);
		this.bottomPanel.Controls.Add(this.label);
		this.bottomPanel.Controls.Add(this.label2);
		this.bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
		this.bottomPanel.Location = new System.Drawing.Point(0, 229);
		this.bottomPanel.Name = "bottomPanel";
		this.bottomPanel.Size = new System.Drawing.Size(314, 100);
		this.bottomPanel.TabIndex = 11;
		// 
		// westLabel
		// 
		this.westLabel.Location = new System.Drawing.Point(12, 116);
		this.westLabel.Name = "westLabel";
		this.westLabel.TabIndex = 13;
		this.westLabel.Text = "Free";
		this.westLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		// 
		// label2
		// 
		this.label2.Location = new System.Drawing.Point(119, 4);
		this.label2.Name = "label2";
		this.label2.TabIndex = 16;
		this.label2.Text = "Game &Messages:";
		// 
		// label3
		// 
		this.label3.Anchor = AnchorStyles.Left|AnchorStyles.Top|AnchorStyles.Bottom;
		this.label3.Location = new System.Drawing.Point(0, 0);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(140, 16);
		this.label3.TabIndex = 0;
		this.label3.Text = "You control this game.";
		// 
		// chat
		// 
		this.chat.Anchor = AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Top|AnchorStyles.Bottom;
		this.chat.BottomAligned = true;
		this.chat.Location = new System.Drawing.Point(115, 20);
		this.chat.Name = "chat";
		this.chat.Selectable = true;
		this.chat.SelectedIndex = -1;
		this.chat.ShowSelection = true;
		this.chat.Size = new System.Drawing.Size(192, 56);
		this.chat.TabIndex = 17;
		this.chat.Text = "lineEditor";
		this.chat.YScroll = 0;
		// 
		// westButton
		// 
		this.westButton.Location = new System.Drawing.Point(21, 140);
		this.westButton.Name = "westButton";
		this.westButton.TabIndex = 14;
		this.westButton.Text = "< >";
		this.westButton.Click += new System.EventHandler(this.SeatButtonClick);
		// 
		// label
		// 
		this.label.Location = new System.Drawing.Point(7, 4);
		this.label.Name = "label";
		this.label.TabIndex = 15;
		this.label.Text = "&Players:";
		// 
		// eastButton
		// 
		this.eastButton.Location = new System.Drawing.Point(209, 140);
		this.eastButton.Name = "eastButton";
		this.eastButton.TabIndex = 18;
		this.eastButton.Text = "Sit Here (E)";
		this.eastButton.Click += new System.EventHandler(this.SeatButtonClick);
		// 
		// players
		// 
		this.players.BottomAligned = true;
		this.players.Location = new System.Drawing.Point(7, 20);
		this.players.Name = "players";
		this.players.Selectable = true;
		this.players.SelectedIndex = -1;
		this.players.ShowSelection = true;
		this.players.Size = new System.Drawing.Size(104, 76);
		this.players.TabIndex = 14;
		this.players.Text = "lineEditor";
		this.players.YScroll = 0;
		// 
		// southButton
		// 
		this.southButton.Location = new System.Drawing.Point(113, 196);
		this.southButton.Name = "southButton";
		this.southButton.TabIndex = 16;
		this.southButton.Text = "Sit Here (S)";
		this.southButton.Click += new System.EventHandler(this.SeatButtonClick);
		// 
		// eastLabel
		// 
		this.eastLabel.Location = new System.Drawing.Point(196, 116);
		this.eastLabel.Name = "eastLabel";
		this.eastLabel.TabIndex = 17;
		this.eastLabel.Text = "Free";
		this.eastLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		// 
		// northButton
		// 
		this.northButton.Location = new System.Drawing.Point(116, 80);
		this.northButton.Name = "northButton";
		this.northButton.TabIndex = 12;
		this.northButton.Text = "Sit Here (N)";
		this.northButton.Click += new System.EventHandler(this.SeatButtonClick);
		// 
		// chatEntry
		// 
		this.chatEntry.BackColor = System.Drawing.Color.ForestGreen;
		this.chatEntry.ForeColor = System.Drawing.Color.BlanchedAlmond;
		this.chatEntry.Location = new System.Drawing.Point(115, 76);
		this.chatEntry.Name = "chatEntry";
		this.chatEntry.Size = new System.Drawing.Size(192, 20);
		this.chatEntry.TabIndex = 18;
		this.chatEntry.Text = "";
		this.chatEntry.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ChatEntryKeyDown);
		// 
		// northLabel
		// 
		this.northLabel.Location = new System.Drawing.Point(104, 56);
		this.northLabel.Name = "northLabel";
		this.northLabel.TabIndex = 11;
		this.northLabel.Text = "Free";
		this.northLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		// 
		// gameOwnerPanel
		// 
		this.gameOwnerPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.gameOwnerPanel.Controls.Add(this.start);
		this.gameOwnerPanel.Controls.Add(this.label3);
		this.gameOwnerPanel.Location = new System.Drawing.Point(4, 4);
		this.gameOwnerPanel.Name = "gameOwnerPanel";
		this.gameOwnerPanel.Size = new System.Drawing.Size(304, 16);
		this.gameOwnerPanel.TabIndex = 19;
		this.gameOwnerPanel.Visible = false;
		// 
		// southLabel
		// 
		this.southLabel.Location = new System.Drawing.Point(101, 172);
		this.southLabel.Name = "southLabel";
		this.southLabel.TabIndex = 15;
		this.southLabel.Text = "Free";
		this.southLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		// 
		// SetupForm
		// 
		this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
		// The phase panels lay out their own controls from their size; scaling them again would push the bid grid off the form.
		this.AutoScale = false;
		this.BackColor = System.Drawing.Color.ForestGreen;
		this.ClientSize = new System.Drawing.Size(314, 329);
		this.ControlBox = false;
		this.Controls.Add(this.setupPanel);
		this.Controls.Add(this.bottomPanel);
		this.ForeColor = System.Drawing.Color.BlanchedAlmond;
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.Name = "SetupForm";
		this.setupPanel.ResumeLayout(false);
		this.bottomPanel.ResumeLayout(false);
		this.gameOwnerPanel.ResumeLayout(false);
		this.ResumeLayout(false);
	}

	/// <summary>
	/// Aqua for members with no seat, lime when bit 1 is set in their entry of the game's player
	/// flags, yellow otherwise.
	/// </summary>
	private Color GetMemberColor(MemberInfo mi) {
		if (this.game.GetSeat(mi.ID) < 0)
			return Color.Aqua;
		if ((this.game.Game.PlayerFlags[this.game.Lobby.MemberIndexInGame(mi.ID, this.game.Game.ID)] & 1u) != 0)
  			return Color.Lime;
		return Color.Yellow;
	}

	internal void Update(GameInfo gi) {
		// The list is rebuilt from scratch, so the old selection index is saved first and put back
		// afterwards.
		int oldsel = players.SelectedIndex;
		players.Lines.Clear();
		for (int i = 0; i < gi.Players.Length; i++) {
			MemberInfo mi = game.Lobby.Member(gi.Players[i]); 
			players.Lines.Add(new Line(GetMemberColor(mi), mi.DisplayName));
		}
		players.SelectedIndex = oldsel;
		players.Refresh();
		if (game.state == GameState.Setup) {
			DoPositionUI(game.Players[0], northLabel, northButton, " (N)", 0);
			DoPositionUI(game.Players[1], eastLabel, eastButton, " (E)", 1);
			DoPositionUI(game.Players[2], southLabel, southButton, " (S)", 2);
			DoPositionUI(game.Players[3], westLabel, westButton, " (W)", 3);
			gameOwnerPanel.Visible = gameOwnerPanel.Enabled = game.OwnsGame;
			if (game.OwnsGame)
				start.Enabled = game.MySeat >= 0;
		} else {
			// Outside setup all four seat buttons are hidden, while the seat labels keep their
			// last text.
			northButton.Visible = eastButton.Visible = westButton.Visible = southButton.Visible = false;
		}
	}

	/// <summary>
	/// A free or computer seat offers Sit Here only while the local user has no seat (MySeat -1);
	/// the user's own seat offers Stand up with Tag -1; a seat held by someone else hides its
	/// button.
	/// </summary>
	void DoPositionUI(BridgePlayer pl, Label lab, Button b, string suffix, int tag) {
		if (pl == null) {
			// Position is not occupied.
			lab.Text = "Free";
			b.Visible = b.Enabled = game.MySeat == -1;
			b.Tag = tag;
			b.Text = "Sit Here" + suffix;
			return;
		}
		if (pl.Player == null) {
			lab.Text = "Computer";
			b.Visible = b.Enabled = game.MySeat == -1;
			b.Tag = tag;
			b.Text = "Sit Here" + suffix;
			return;
		}
		// Player in this spot.
		lab.Text = pl.Player.DisplayName;
		b.Visible = b.Enabled = false;
		if (pl.Player == game.Lobby.Me) {
			b.Visible = b.Enabled = true;
			b.Tag = -1;
			b.Text = "Stand up";
			return;
		}
		b.Tag = tag;
		b.Text = "Sit Here" + suffix;
	}

	private void SeatButtonClick(object sender, System.EventArgs e) {
		// Tag is always an int set by DoPositionUI, 0 to 3 for N, E, S, W or -1, so clicking Stand
		// up sets MySeat to -1.
		game.MySeat = (int)((Control)sender).Tag;
	}

	private void ChatEntryKeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
		// The entry box is cleared after each send.
		if (e.KeyCode == Keys.Enter) {
			game.Lobby.DoChat(2, chatEntry.Text, game.Game.ID);
			chatEntry.Text = "";
		}
	}

	internal void ChangeGameState(GameState from, GameState to) {
		// Deactivating first means that when from equals to, that phase's panel still ends up
		// shown.
		DoStateActivate(from, false);
		DoStateActivate(to, true);
		Update(game.Game);
	}

	void DoStateActivate(GameState state, bool active) {
		switch (state) {
		case GameState.Setup:
			setupPanel.Visible = setupPanel.Enabled = active;
			break;
		case GameState.Bidding:
			bp.Visible = bp.Enabled = active;
			if (active)
				bp.UpdateText();
			break;
		case GameState.Playing:
			tp.Visible = tp.Enabled = active;
			break;
		case GameState.Debrief:
			dp.Visible = dp.Enabled = active;
			break;
		}
	}

	private void StartClick(object sender, System.EventArgs e) {
		// Checked again here, even though the button is only visible to the owner and only enabled
		// once the owner is seated.
		if (!game.OwnsGame)
			return;
		if (game.MySeat < 0)
			return;
		game.RequestStartGame();
	}
}
}
