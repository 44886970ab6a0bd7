/*
 * Three Windows Forms panels take one bridge deal through bidding, card play and the score
 * display. SubmitBid and SubmitCard only send a move as a lobby message; DoBid and DoCard are
 * where a move is checked and applied to the auction, the tricks and the players' hands. NextBid
 * and NextPlay then settle whose turn it is. A computer seat gets an AI choice submitted at once,
 * the local player gets live controls, and any other player is sent a request message. When a
 * phase ends, a button sets the shared "state" value through game.SetData, and only the game's
 * owner can press it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using TelvoNo.Net;

namespace TelvoNo.GameClient.GameTypes.Bridge.UI
{
	public class BidPanel : Panel
	{
		/// <summary>
		/// The index is the bid code: 0 Pass, 1 Dbl, 2 Redbl, then contracts by level and, within a
		/// level, C, D, H, S, NT. A higher code is therefore a higher contract, so bids compare
		/// with plain integer comparisons.
		/// </summary>
		public static string[] bidnames = 
			{"Pass", "Dbl", "Redbl", "1C", "1D", "1H", "1S", "1NT", "2C", "2D", "2H", "2S", "2NT", "3C", "3D", "3H",
			 "3S", "3NT", "4C", "4D", "4H", "4S", "4NT", "5C", "5D", "5H", "5S", "5NT", "6C", "6D", "6H", "6S", "6NT",
			 "7C", "7D", "7H", "7S", "7NT"};

		private BridgeGame game;
		private string bidMsg = "";
		/// <summary>
		/// Bid codes in auction order. The index is the bid number, not the seat; the seat is
		/// (dealer + 1 + index) % 4.
		/// </summary>
		internal int[] bids = new int[200];
		/// <summary>
		/// highest is the top contract code so far, and 0 while only passes have been made.
		/// doublestate is 0, 1 for doubled or 2 for redoubled. lastrealbid is the auction index of
		/// the bid that set highest, and -1 after Clear.
		/// </summary>
		internal int highest, doublestate, lastrealbid;
		private bool showHand = false;

	
		private Button[] buttons;
		/// <summary>
		/// Number of bids accepted so far, which is also the index the next bid is stored at.
		/// </summary>
		private int bidNo;
		private Button nextPhase;
		
		/// <summary>
		/// These fonts are rebuilt on every resize; the old ones are disposed there.
		/// </summary>
		private Font fbig, fmid, fsmall;
		private Brush blackBrush;

		internal BidPanel(BridgeGame game)
		{
			this.game = game;
			InitializeComponent();
		}

		/// <summary>
		/// Each button's Tag holds its bid code, which ButtonAction sends. The buttons start
		/// disabled until DoButtons enables the legal ones.
		/// </summary>
		private void InitializeComponent()
		{
			this.buttons = new Button[38];
			for (int i = 0; i < 38; i++)
			{
				this.buttons[i] = new Button();
				this.buttons[i].Text = bidnames[i];
				this.buttons[i].Click += new EventHandler(ButtonAction);
				this.buttons[i].Tag = i;
				this.buttons[i].Enabled = false;
				this.Controls.Add(buttons[i]);
			}

			this.Height = 240; this.Width = 240;
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			// The buttons form five columns of a tenth of the width each, pushed to the right
			// edge. With a width of 240, w is 24 and sp is 120, leaving the left half for the
			// auction table.
			int w = this.ClientSize.Width / 10;
			// The height is split into eight rows, with 15 pixels kept for the message line.
			int h = (this.ClientSize.Height - 15) / 8;
			int sp = this.ClientSize.Width - 5 * w;
			Font oldbig = fbig, oldmid = fmid, oldsmall = fsmall;
			
			fbig = new Font("Arial", h * 0.3f, FontStyle.Bold);
			fmid = new Font("Arial", h * 0.25f);
			fsmall = new Font("Arial", h * 0.2f);

			for (int i = 0; i < 3; i++)
				buttons[i].Location = new Point(sp + i * w, 0);

			for (int i = 3; i < 38; i++)
			{
				// The two-place offset starts contracts on row 1, under Pass, Dbl and Redbl. 1C
				// (3) goes to column 0 of row 1, 1NT (7) to column 4 of row 1, 2C (8) to column 0
				// of row 2, and 7NT (37) to column 4 of row 7.
				int posn = (i + 2) % 5;
				int row = (i + 2) / 5;
				buttons[i].Location = new Point(sp + posn * w, row * h);
			}

			for (int i = 0; i < 38; i++)
			{
				buttons[i].Size = new Size(w, h);
				buttons[i].Font = fsmall;
			}
			if (nextPhase != null) nextPhase.Font = fmid;
			// The fonts made at the last resize are no longer used by any control.
			if (oldbig != null) oldbig.Dispose();
			if (oldmid != null) oldmid.Dispose();
			if (oldsmall != null) oldsmall.Dispose();

			Invalidate();
		}

		/// <summary>
		/// Pass, Dbl and Redbl give level 0. For contracts, 1C (3) gives 1 and 7NT (37) gives 34 /
		/// 5 + 1 = 7.
		/// </summary>
		public static int getLevel(int bid)
		{
			if (bid < 0) return -1;
			if (bid < 3) return 0;
			return ((bid - 3) / 5) + 1;
		}

		public static int getSuit(int bid)
		{
			// Suit order is 0 C, 1 D, 2 H, 3 S, 4 NT; 2H (10) gives 7 % 5 = 2. Pass, Dbl and Redbl
			// give -1.
			if (bid < 3) return -1;
			return (bid - 3) % 5;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			// Centres of the four seat columns of the auction table, all in the left half of the
			// panel.
			int[] coords = { this.ClientSize.Width / 10, this.ClientSize.Width / 5, this.ClientSize.Width * 3 / 10, this.ClientSize.Width * 2 / 5 };

			float size = this.ClientSize.Height / 20f;
			// Before the first resize the fonts are still null, so sizes come from the height.
			// After that, size follows the resize fonts.
			if (fmid == null)
				fmid = new Font("Arial", size * 1f);
			else
				size = fmid.Size;
			if (fbig == null) fbig = new Font("Arial", size * 1.3f, FontStyle.Bold);
			if (fsmall == null) fsmall = new Font("Arial", size * 0.8f);
			if (blackBrush == null) blackBrush = new SolidBrush(Color.Black);
			for (int i = 0; i < 4; i++)
			{
				DoAlignText(g, coords[i], size * 1.2f, fbig, blackBrush, Constants.seats[i], 0.5f);
				DoAlignText(g, coords[i], size * 2.9f, fsmall, blackBrush, game.GetPlayerName(i), 0.5f);
			}
			for (int i = 0; i < bidNo; i++)
			{
				// The dealer's left-hand seat bids first. With dealer 0 the offset is 1, so bid 0
				// lands in column 1 of row 0 and bid 3 gives n 4, column 0 of the next row.
				int n = i + (game.dealer + 1) % 4;
				DoAlignText(g, coords[n % 4], size * (4 + n / 4), fmid, blackBrush, bidnames[bids[i]], 0.5f);
			}

			// The player's own hand shows only while the auction runs: Clear turns showHand on and
			// Finished turns it off.
			if (showHand && game.MySeat >= 0)
			{
				int height = this.ClientSize.Height - 80;
				game.Players[game.MySeat].PaintHand(g, 5, height, false, -1);
				g.DrawString(bidMsg, fmid, blackBrush, 5, ClientSize.Height - 15);
			} else {
				g.DrawString(bidMsg, fmid, blackBrush, 5, ClientSize.Height - 35);
			}
		}

		public static void DoAlignText(Graphics g, float x, float y, Font f, Brush b, string text, float align)
		{
			// align is the fraction of the text width placed left of x, so 0.5 centres the text on
			// x.
			x -= g.MeasureString(text, f).Width * align;
			g.DrawString(text, f, b, x, y);
		}

		internal void NextBid()
		{
			if (game.state != GameState.Bidding) return;

			// The end tests run only from four bids on. highest stays 0 until a contract is bid,
			// and Dbl and Redbl need a contract, so here highest 0 means four passes.
			ByteBuilder bb = new ByteBuilder();

			// 4 consecutive passes after a bid
			// 	4 consecutive passes at the beginning

			if (bidNo >= 4)
				if (highest == 0)
				{
					// There were 4 passes at the beginning.
					bb.AddParameter(ClientInfo.UintToBytes(0x7272AFFD), 1);
					bb.AddParameter(ClientInfo.IntToBytes(this.game.Game.ID),	1);  
					bb.AddParameter(System.Text.Encoding.UTF8.GetBytes("Everyone passed, redealing"), 1);
					// Sent with the same message code that SubmitBid uses for moves.
					game.Lobby.SendMessage(0x72720003, bb.Read(0, bb.Length), 0); 

					DoButtons(false);
					// The state is set to Bidding again, not to Playing, with the bid buttons
					// disabled first.
					game.SetData("state", (int) GameState.Bidding, false, 1);
					return;
				}
				else if (bids[bidNo-1]==0 && bids[bidNo-2]==0 && bids[bidNo-3]==0)
				{
					int suit = getSuit(highest);

					// Bids of one partnership share the parity of their auction index, because
					// seats alternate. The declarer is the first player of the side that made the
					// final contract to name its strain.
					int otherpartner = lastrealbid % 2;
					int declarer = -1;

					// For example, with dealer 0 and bids 1H, Pass, 2H, Pass, Pass, Pass,
					// lastrealbid is 2, so the parity is 0. bids[0] is 1H, which matches suit 2,
					// so the declarer is (0 + 0 + 0 + 1) % 4 = 1.
					for (int i = 0; i < bidNo; i+=2)
						if (getSuit(bids[i + otherpartner]) == suit)
						{
							game.SetData("declarer", declarer = (i + otherpartner + game.dealer + 1) % 4, false, 1);
							// The contract is packed as two bytes, the bid code and then the
							// double state, which is the layout of the Contract struct.
							game.SetData("contract", new Parameter(new byte[] { (byte) highest, (byte) doublestate }, 4), false, 1);
							break;
						}

					if (declarer == -1)
					{
						// this shouldn't happen
						bb.AddParameter(ClientInfo.UintToBytes(0x7272AFFD), 1);
						bb.AddParameter(ClientInfo.IntToBytes(this.game.Game.ID),	1);  
						bb.AddParameter(System.Text.Encoding.UTF8.GetBytes("No declarer found in suit " + Constants.suits[suit] + "!"), 1);
						game.Lobby.SendMessage(0x72720003, bb.Read(0, bb.Length), 0); 
						Finished((int) GameState.Setup, "No bids could be found!", "Click here to return to the setup screen");
					} else {
						Finished((int) GameState.Playing, "The auction is over; " + game.GetPlayerName(declarer) + " is declarer", "Click here to proceed");
					}

					Invalidate();
					return;
				}

			// Seat of the next bidder: with dealer 2 and bidNo 0, seat 3 bids.
			int hisPosn = (game.dealer + bidNo + 1) % 4;

			// An empty seat gets a BridgePlayer object so the AI and the status text can still use
			// it.
			if (game.Players[hisPosn] == null) game.Players[hisPosn] = new BridgePlayer(game);

			// A seat without a Player is played by this client's AI.
			if (game.Players[hisPosn].Player==null) 
			{
				// computer's bid!

				DoButtons(false);

				int thebid;
				// If the AI throws, the bid falls back to Pass (0) so the auction still moves on.
				try 
				{
					Bid aiBid = game.Players[hisPosn].GetAIBid(this, bidNo);
					thebid = aiBid.Value;
					System.Console.WriteLine("Computer bid " + bidnames[thebid] + " because: " + aiBid.Message);
				} 
				catch(System.Exception xerror)
				{
					thebid = 0;
					System.Console.WriteLine("wtf . " + xerror);
				}
				// The AI bid goes out through the same message as a human bid.
				SubmitBid(bidNo, thebid);
			}
			else if (game.Players[hisPosn].Player.ID == game.Lobby.MyID)
			{
				game.Players[hisPosn].GetAIBid(this, bidNo);
				DoButtons(true);
			} else {
				// For another human's turn, a RequestBid message carries that player's ID and the
				// game ID, and local buttons stay off.
				bb.AddParameter(ClientInfo.UintToBytes(BridgeCommands.RequestBid), 1);
				bb.AddParameter(ClientInfo.IntToBytes(game.Players[hisPosn].Player.ID),	1);  
				bb.AddParameter(ClientInfo.IntToBytes(game.Game.ID),	1);  

				game.Lobby.SendMessage(0x72720001, bb.Read(0, bb.Length), 0);
				DoButtons(false);
			}
		}

		/// <summary>
		/// Rebuilds the status line for the seat due to bid next. It uses bidNo after DoBid has
		/// advanced it. The AI bid is worked out in every case but is shown only as a hint to the
		/// local player.
		/// </summary>
		internal void UpdateText()
		{
			int hisPosn = (game.dealer + bidNo + 1) % 4;

			Bid bid = game.Players[hisPosn].GetAIBid(this, bidNo);

			if (game.Players[hisPosn].Player == null)
			{
				bidMsg = "AI bidding";
			}
			else if (game.Players[hisPosn].Player.ID == game.Lobby.MyID)
			{
				bidMsg = bidnames[bid.Value] + ": " + bid.Message;
			} else {
				bidMsg = "Waiting for " + game.Players[hisPosn].Player.DisplayName + ".";
			}
		}

		private void ButtonAction(object sender, EventArgs e)
		{
			// All buttons go off at once, so further clicks send nothing until DoButtons turns
			// them on again.
			DoButtons(false);
			int thebid = (int) (sender as Button).Tag;
			SubmitBid(bidNo, thebid);
		}

		private void SubmitBid(int posn, int bid)
		{
			System.Console.WriteLine("Submitted bid " + bid + " at " + posn);
			// A contract that does not beat the highest one is sent as Pass instead. With highest
			// 10 (2H), a bid of 8 (2C) is sent as 0. Dbl and Redbl pass through and are checked by
			// CanBid in DoBid.
			if (bid > 2 && bid <= highest)
				bid = 0; // just instead pass

			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.UintToBytes(BridgeCommands.Bid), 1);
			bb.AddParameter(ClientInfo.IntToBytes(game.Game.ID),	1);  
			bb.AddParameter(ClientInfo.IntToBytes(posn),	1);  
			bb.AddParameter(ClientInfo.IntToBytes(bid),	1);  
			game.Lobby.SendMessage(0x72720003, bb.Read(0, bb.Length), 0);
		}

		/// <summary>
		/// Hides the bid buttons and adds one full-width button at the bottom. Its Tag is the state
		/// to move to, and only the owner can press it. Clear removes the most recently added one.
		/// </summary>
		private void Finished(int buttonState, string msg, string caption)
		{
			bidMsg = msg;
			showHand = false;

			nextPhase = new Button();
			nextPhase.Text = caption;
			nextPhase.Font = fmid;
			nextPhase.Left = 0; nextPhase.Top = ClientSize.Height - 20;
			nextPhase.Width = ClientSize.Width; nextPhase.Height = 20;
			nextPhase.Tag = buttonState;
			nextPhase.Click += new EventHandler(nextPhaseClick);
			nextPhase.Enabled = game.OwnsGame;
			Controls.Add(nextPhase);

			for (int i = 0; i < buttons.Length; i++) buttons[i].Visible = false;
		}

		private void nextPhaseClick(object sender, EventArgs e)
		{
			// The button disables itself after one click, so the state change is sent once.
			game.SetData("state", (int) (sender as Control).Tag, false, 1); 
			(sender as Control).Enabled = false;
		}
		
		internal void DoButtons(bool active)
		{
			if (active) System.Console.WriteLine("DoButtons, highest is " + highest);
				
			for (int i = 0; i < buttons.Length; i++)
				buttons[i].Enabled = active && CanBid(i);
		}

		/// <summary>
		/// Pass is always allowed; Dbl needs doublestate 0 and Redbl needs 1, and both need a real
		/// bid on the table. Dbl may not follow partner's bid, nor Redbl partner's double.
		/// </summary>
		internal bool CanBid(int bid)
		{
			if (bid == 0) return true;

			if (bid < 3)
			{
				// bids[bidNo-2] is partner's last call and bids[bidNo-1] is the right-hand
				// opponent's. If partner bid 1H (5) and the opponent passed (0), 5 > 0, so Dbl is
				// refused. If the opponent bid 2C (8) over it, Dbl is allowed.
				return	highest > 0 &&
					doublestate == (bid - 1) &&
					!(bidNo >= 2 && (bid == 1 ? bids[bidNo-2] > bids[bidNo-1] : bids[bidNo-2] == 1));
						
			} else 
				return (bid > highest);
		}

		internal void DoBid(int posn, int bid)
		{
			// A position mismatch only warns; the bid is still stored at posn.
			if (posn != bidNo) game.DoWarning("OOS error: posn(" + posn + ") != bidNo(" + bidNo + ")");
			if (CanBid(bid))
			{
				bids[posn] = bid;
				// A new contract records its index and clears the double state. Dbl or Redbl sets
				// doublestate to its own code, 1 or 2.
				if (bid > highest) 
				{
					highest = bid;
					lastrealbid = bidNo;
					doublestate = 0;
				}
				else if (bid < 3 && bid != 0)
					doublestate = bid;

				// Counts each seat's non-pass calls, finding the seat from the auction index.
				if (bid != 0)
					game.Players[(posn + game.dealer + 1) % 4].bids++;

				// bidNo follows the position sent with the move rather than just adding one.
				bidNo = posn + 1;
			} else {
				// A rejected bid changes nothing in the auction; the status text is still
				// refreshed below.
				game.DoWarning("Invalid bid " + bid + ", requesting again");
			}
			UpdateText();
		}

		internal void Clear()
		{
			// lastrealbid is -1 because no contract has been made yet.
			bidNo = 0;
			doublestate = 0;
			highest = 0; lastrealbid = -1;
			showHand = true;
			for (int i=0; i<4; i++) game.Players[i].bids = 0;
			for (int i = 0; i < buttons.Length; i++) buttons[i].Visible = true;
			if (nextPhase!=null) this.Controls.Remove(nextPhase);
		}
	}

	public partial class TrickPanel : Panel
	{
		private BridgeGame game;
		private string cardMsg = "";
		/// <summary>
		/// One slot per trick of the 13 in a deal; currentTrick indexes it.
		/// </summary>
		internal Trick[] Tricks = new Trick[13];
		internal int currentTrick;
		private Font f = new Font("Arial", 8.5f);
		private Font fbold = new Font("Arial", 8.5f, FontStyle.Bold);
		private Font fbig = new Font("Arial", 14);
		private Brush blackBrush = new SolidBrush(Color.Black);
		
		/// <summary>
		/// Screen positions of each seat's played card, recomputed on every paint.
		/// </summary>
		private float[] cardx = new float[4];
		private float[] cardy = new float[4];
                private Button nextPhase;

		internal TrickPanel(BridgeGame game)
		{
			this.game = game;
		}

		internal void Clear()
		{
			currentTrick = 0;
			game.TricksWon[0] = game.TricksWon[1] = 0;
			// Only the first trick is created here; it is led by the seat after the declarer.
			Tricks[0] = new Trick((game.declarer + 1) % 4);
			if (nextPhase!=null) this.Controls.Remove(nextPhase);
		}

		internal int NextToPlay 
		{ 
			get 
			{
				// Returns -1 past the last trick or when the current trick already has four cards.
				// Otherwise it gives leader + played mod 4, so leader 3 with 2 cards played gives
				// seat 1.
				if (currentTrick < 0 || currentTrick > 12) return -1;
				if (Tricks[currentTrick].played >= 4) return -1; 
				return (Tricks[currentTrick].leader + Tricks[currentTrick].played) % 4; 
			}
		}

		internal void NextPlay()
		{
			Invalidate();


			if (currentTrick >= 13) return;



			// A full trick is moved on, and this method runs again after a 250 ms pause so the
			// finished trick stays visible.
			if (Tricks[currentTrick].played >= 4)
			{
				BumpTrick();
				Pauser.RunAfterPause(this, new MethodInvoker(NextPlay), 250);
				return;
			}
			BridgePlayer player = game.Players[NextToPlay];
			// The dummy's cards are chosen by the dummy's partner.
			BridgePlayer controlling = player.isDummy?player.opposite:player;

			if (controlling.Player==null)
			{
				int card;
				try
				{
					Card chosen = controlling.GetCard(Tricks[currentTrick], player);
					System.Console.WriteLine("Chose " + BridgePlayer.formatCard(chosen.Value) + " because " + chosen.Message);
					card = chosen.Value;
				} catch(System.Exception xerror)
				{
					// If the AI throws, card 0 is sent so play goes on.
					card = 0;
					System.Console.WriteLine("wtf ... " + xerror);
				}
				SubmitCard(Tricks[currentTrick].played, card);
			} else if (controlling.Player.ID == game.Lobby.MyID) {
				// The local player's card comes from a click in OnMouseDown, so only a repaint is
				// needed here.
				Invalidate();
			} else {
				ByteBuilder bb = new ByteBuilder();
				bb.AddParameter(ClientInfo.UintToBytes(BridgeCommands.RequestCard), 1);
				bb.AddParameter(ClientInfo.IntToBytes(controlling.Player.ID),	1);  
				bb.AddParameter(ClientInfo.IntToBytes(game.Game.ID),	1);  
		       		game.Lobby.SendMessage(0x72720001, bb.Read(0, bb.Length), 0); 
			}
		}

		/// <summary>
		/// posn is the order of play within the trick, not a seat.
		/// </summary>
		private void SubmitCard(int posn, int card)
		{
			System.Console.WriteLine("Submitted card " + card + " at " + posn);

			ByteBuilder bb = new ByteBuilder();
			bb.AddParameter(ClientInfo.UintToBytes(BridgeCommands.PlayCard), 1);
			bb.AddParameter(ClientInfo.IntToBytes(game.Game.ID),	1);  
			bb.AddParameter(ClientInfo.IntToBytes(posn),	1);  
			bb.AddParameter(ClientInfo.IntToBytes(card),	1); 
		       	game.Lobby.SendMessage(0x72720003, bb.Read(0, bb.Length), 0);
		}

		internal void DoCard(int posn, int card)
		{
			if (posn != Tricks[currentTrick].played) game.DoWarning("OOS (DoCard): posn(" + posn + ") != tpos(" + Tricks[currentTrick].played + ")");

			// Converts order of play to a seat: with leader 2, posn 3 is seat 1.
			int actposn = (Tricks[currentTrick].leader + posn) % 4;

			// A card not held by that seat is rejected with a warning and nothing changes.
			if (!game.Players[actposn].cards[card])
			{
				game.DoWarning("Attempt to play bad card! (" + posn + "/" + BridgePlayer.formatCard(card) + ")");
				return;
			}

			if (Tricks[currentTrick].cards[posn] >= 0)
			{
				game.DoWarning("Error (DoCard): card already played by this player");
				return;
			}

			// The card leaves the hand and is marked as seen for all four players.
			game.Players[actposn].remove(card);
			for (int i = 0; i < 4; i++)
				game.Players[i].cardsgone[card] = true;
			Tricks[currentTrick].cards[posn] = card;

			if (posn == 0)
			{
				// Cards run 0 to 51 with 13 per suit, so card / 13 is the suit led. The first lead
				// of the deal also fixes the dummy as the declarer's partner.
				Tricks[currentTrick].suit = card / 13;
				if (currentTrick == 0) 
					game.dummy = game.Players[(game.declarer + 2) % 4];
			} else {
				int winner = Tricks[currentTrick].WinningCard;
				// A card wins if it is a higher number in the winning card's suit, or a trump over
				// a non-trump. With trumps 2, card 30 (suit 2) takes over from card 5 (suit 0).
				if ((card/13 == winner/13 && card > winner) ||
				    (card/13 == game.trumps && winner/13 != game.trumps)) 
					{
						System.Console.WriteLine("-- New winner " + BridgePlayer.formatCard(card) + " over " + BridgePlayer.formatCard(winner));
						Tricks[currentTrick].winning = (Tricks[currentTrick].leader + posn) % 4;
					}

				// Not following suit marks the seat as void in the suit led.
				if (Tricks[currentTrick].suit != card / 13)
					game.Players[actposn].voids[Tricks[currentTrick].suit] = true;
			}

			Tricks[currentTrick].played = posn + 1;
			UpdateText();
			Invalidate();

			// A client that does not own the game moves on to the next trick after a 500 ms pause.
			if (posn == 3 && !game.OwnsGame)
				Pauser.RunAfterPause(this, new MethodInvoker(BumpTrick), 500);
		}

		internal void UpdateText()
		{
			if (NextToPlay < 0) return;

			// As in bidding, the AI card is worked out in every case but is shown only to the
			// player who controls the seat.
			BridgePlayer player = game.Players[NextToPlay];
			BridgePlayer pp = player.isDummy?player.opposite:player;
			Card card = pp.GetCard(Tricks[currentTrick], player);

			if (pp.Player==null)
			{
				cardMsg = "AI playing from " + Constants.seats[NextToPlay];
			}
			else if (pp.Player.ID == this.game.Lobby.MyID)
			{
				
						System.Console.WriteLine(this.cardMsg = "AI Hint – " + 
													BridgePlayer.formatCard(card.Value) + 
													": " + card.Message);
			} else {
				cardMsg = "Waiting for " + pp.Player.DisplayName + "...";			
			}

			if (currentTrick < 13 && Tricks[currentTrick].played == 4)
				currentTrick++;

			if (currentTrick >= 13) 
				Finish((int) GameState.Debrief, "Click here to continue");
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			int actsuit = -1;
			if (currentTrick < 13 && currentTrick >= 0)
				actsuit = Tricks[currentTrick].suit;

			// Hands are drawn in fixed places: seat 0 at the top, 1 on the right, 2 at the bottom
			// and 3 on the left. A hand is marked playable only when this client controls it and
			// it is that seat's turn.
			if (game.CanSee(0))
				game.Players[0].PaintHand(g, this.ClientSize.Width / 2 - 50, 20,
					game.IsControlled(0) && NextToPlay == 0, actsuit);

			if (game.CanSee(1))
				game.Players[1].PaintHand(g, this.ClientSize.Width - 100, this.ClientSize.Height / 2 - 30,
					game.IsControlled(1) && NextToPlay == 1, actsuit);

			if (game.CanSee(2))
				game.Players[2].PaintHand(g, this.ClientSize.Width / 2 - 50, this.ClientSize.Height-70,
					game.IsControlled(2) && NextToPlay == 2, actsuit);

			if (game.CanSee(3))
				game.Players[3].PaintHand(g, 10, this.ClientSize.Height / 2 - 30,
					game.IsControlled(3) && NextToPlay == 3, actsuit);

			cardx[0] = cardx[2] = this.ClientSize.Width / 2 - 15;
			cardx[3] = 110;
			cardx[1] = this.ClientSize.Width - 140;
			cardy[1] = cardy[3] = this.ClientSize.Height / 2 - 8;
			cardy[0] = 85;
			cardy[2] = this.ClientSize.Height - 100;

			g.DrawString("Declarer: ", fbold, blackBrush, ClientSize.Width - 100, 10);
			g.DrawString(game.Players[game.declarer].ToString(), f, blackBrush, ClientSize.Width - 100, 20);
			g.DrawString("Contract: ", fbold, blackBrush, ClientSize.Width - 100, 33);
			PaintContract(g, game.contract, ClientSize.Width - 100, 43);
			
			g.DrawString("Tricks won: ", fbold, blackBrush, 10, 10);
			g.DrawString("N/S: " + game.TricksWon[0] + "; E/W: " + game.TricksWon[1], f, blackBrush, 10, 20);
			
			g.DrawString(cardMsg, f, blackBrush, 5, this.ClientSize.Height - 15);

			// Played cards are drawn in order of play, each at its seat's spot: k / 13 picks the
			// suit image and k % 13 the card name.
			if (currentTrick < 13 && currentTrick >= 0)
			for (int i = 0; i < Tricks[currentTrick].played; i++)
			{
				int n = (i + Tricks[currentTrick].leader) % 4;
				int k = Tricks[currentTrick].cards[i];
				g.DrawImage(Constants.suitimages[k / 13], cardx[n], cardy[n]);
				g.DrawString(Constants.cardnames[k % 13], fbig, blackBrush, cardx[n] + 15, cardy[n]);
			}

		}

		/// <summary>
		/// Unlike BidPanel.Finished, this leaves the table visible and adds only the button.
		/// </summary>
		private void Finish(int buttonState, string caption)
		{
			nextPhase = new Button();
			nextPhase.Text = caption;
			nextPhase.Font = f;
			nextPhase.Left = 0; nextPhase.Top = ClientSize.Height - 20;
			nextPhase.Width = ClientSize.Width; nextPhase.Height = 20;
			nextPhase.Tag = buttonState;
			nextPhase.Click += new EventHandler(nextPhaseClick);
			nextPhase.Enabled = game.OwnsGame;
			Controls.Add(nextPhase);
		}

		private void nextPhaseClick(object sender, EventArgs e)
		{
			game.SetData("state", (int) (sender as Control).Tag, false, 1); 
			(sender as Control).Enabled = false;
		}

		internal void PaintContract(Graphics g, Contract c, float x, float y)
		{
			// For bid 10 with doublestate 1, this gives level 2 and suit 2, drawn as "2" +
			// suits_short[2] + " doubled".
			int level = BidPanel.getLevel(c.bid), suit = BidPanel.getSuit(c.bid);

			String str = level + Constants.suits_short[suit];
			switch (c.doublestate)
			{
				case 1: str += " doubled"; break;
				case 2: str += " redoubled"; break;
			}
			g.DrawString(str, f, blackBrush, x, y);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown (e);

			if (NextToPlay < 0) return;

			// Tests the regions of the hand due to play, which may be the dummy's hand. The first
			// region containing the click is submitted.
			for (int i = 0; i < 13; i++)
			{
				ActiveRegion reg = game.Players[NextToPlay].regions[i];
				if (reg == null) continue;

				if (e.X >= reg.Left && e.X <= reg.Left + reg.Width && e.Y >= reg.Top && e.Y <= reg.Top + reg.Height)
				{
					SubmitCard(Tricks[currentTrick].played, reg.card);
					break;
				}
			}
		}
	}

	public class DebriefPanel : Panel
	{
		private Button next;
		private BridgeGame game;

		public DebriefPanel(BridgeGame bg)
		{
			game = bg;
			next = new Button();
			next.Font = new Font("Arial", 8.5f);
			next.Enabled = game.OwnsGame;
			next.Left = 0;
			// The button is placed from the panel's starting size and anchored, so it stays along
			// the bottom edge after a resize.
			next.Top = this.Height - 20;
			next.Width = this.Width;
			next.Height = 20;
			next.Anchor = AnchorStyles.Left | AnchorStyles.Bottom | AnchorStyles.Right;
			next.Click += new EventHandler(nextClick);
			this.Controls.Add(next);
		}

		internal void Clear()
		{
			// After game over the state goes back to Setup instead of a new round.
			if (game.Score.gameover)
			{
				next.Text = "Start a new game";
				next.Tag = (int) GameState.Setup;
			} else {
				next.Text = "Go to the next round";
				next.Tag = (int) GameState.Bidding;
			}
		}

		private void nextClick(object sender, EventArgs e)
		{
			game.SetData("state", (int) (sender as Control).Tag, false, 1); 
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The score draws itself at a fixed offset of 40, 40.
			game.Score.PaintOn(e.Graphics, 40, 40);
		}
	}
}
