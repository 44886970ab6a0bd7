using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TelvoNo.GameClient.GameTypes.Bridge;
using TelvoNo.GameClient.GameTypes.Bridge.UI;
using TelvoNo.Net.Games;
using Xunit;

namespace TelvoNo.Tests
{
	/// <summary>
	/// Bridge as the client joins it: a real ServerLobby on loopback, the client's lobby, Bridge made from its game type.
	/// </summary>
	public class BridgeTests
	{
		internal ClientLobby A, B;
		internal BridgeGame GA, GB;
		internal int ID;

		/// <summary>
		/// alice makes a table; bob joins it when two is set.
		/// </summary>
		internal void Table(bool two)
		{
			int port = TestClient.FreePort();
			new ServerLobby(port);
			UiThread.Do(delegate
			{
				A = Lobby("alice", port);
				if (two)
					B = Lobby("bob", port);
			});
			UiThread.Until(delegate { return A.Me != null && (!two || B.Me != null); });
			BridgeGameType type = new BridgeGameType();
			UiThread.Do(delegate { A.CreateGame(16, type.URL, type.Version, "table", ""); });
			UiThread.Until(delegate { return A.GameObjects.Count == 1; });
			UiThread.Do(delegate
			{
				foreach (int k in A.GameObjects.Keys)
					ID = k;
				GA = (BridgeGame)A.GameObjects[ID];
				if (two)
					B.JoinGame(ID, "");
			});
			if (two)
				UiThread.Until(delegate { return B.GameObjects[ID] != null && (GB = (BridgeGame)B.GameObjects[ID]).state == GameState.Setup; });
			UiThread.Until(delegate { return GA.state == GameState.Setup; });
		}

		static ClientLobby Lobby(string name, int port)
		{
			ClientLobby l = new ClientLobby();
			l.MakeGame = delegate(ClientLobby lobby, GameInfo gi) { return new BridgeGameType().CreateClientsideGame(lobby.Proxy, gi); };
			l.Connect("127.0.0.1", port, name, "");
			return l;
		}

		internal static Button FindButton(Control root, string text)
		{
			foreach (Control c in root.Controls)
			{
				if (c is Button && c.Text == text)
					return (Button)c;
				Button inside = FindButton(c, text);
				if (inside != null)
					return inside;
			}
			return null;
		}

		static Button BidButton(BridgeGame g, int bid)
		{
			foreach (Control c in g.bp.Controls)
				if (c.Tag is int && (int)c.Tag == bid && Array.IndexOf(BidPanel.bidnames, c.Text) == bid)
					return (Button)c;
			return null;
		}

		internal void SitAndStart()
		{
			UiThread.Do(delegate { GA.MySeat = 2; });
			UiThread.Until(delegate { return GA.MySeat == 2 && FindButton(GA.SetupForm, "Start").Enabled; });
			UiThread.Do(delegate { FindButton(GA.SetupForm, "Start").PerformClick(); });
			UiThread.Until(delegate { return GA.state == GameState.Bidding; });
		}

		/// <summary>
		/// alice passes whenever asked until the auction is over.
		/// </summary>
		internal void PassToTheEnd()
		{
			UiThread.Until(delegate
			{
				if (BidButton(GA, 0).Enabled)
					BidButton(GA, 0).PerformClick();
				return FindButton(GA.bp, "Click here to proceed") != null;
			});
		}

		/// <summary>
		/// alice plays whatever card she is offered first, by clicking it, until all 13 tricks are done; meanwhile is called at each look.
		/// </summary>
		internal void PlayToTheEnd(ThreadStart meanwhile)
		{
			UiThread.Do(delegate { FindButton(GA.bp, "Click here to proceed").PerformClick(); });
			UiThread.Until(delegate { return GA.state == GameState.Playing; });
			UiThread.Until(delegate
			{
				if (meanwhile != null)
					meanwhile();
				TrickPanel tp = GA.tp;
				int n = tp.NextToPlay;
				if (n >= 0 && GA.IsControlled(n))
				{
					using (Bitmap bmp = new Bitmap(tp.ClientSize.Width, tp.ClientSize.Height))
					using (Graphics g = Graphics.FromImage(bmp))
						Invoke(tp, "OnPaint", new PaintEventArgs(g, tp.ClientRectangle));
					BridgePlayer p = GA.Players[n];
					ActiveRegion r = p.regions[0];
					Trick t = tp.Tricks[tp.currentTrick];
					// Only cards that may be played are offered.
					for (int i = 0; i < 13 && p.regions[i] != null; i++)
						if (t.suit >= 0 && p.highest_card(t.suit) >= 0)
							Assert.Equal(t.suit, p.regions[i].card / 13);
					Invoke(tp, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (int)(r.Left + 1), (int)(r.Top + 1), 0));
				}
				return FindButton(GA.tp, "Click here to continue") != null;
			});
		}

		static void Invoke(Control c, string method, EventArgs e)
		{
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
		}

		[Fact]
		public void TableSeatsComputersChatAndStartOnlyWhenSeated()
		{
			Table(true);
			UiThread.Do(delegate { Assert.False(FindButton(GA.SetupForm, "Start").Enabled); });
			UiThread.Do(delegate { GA.MySeat = 2; GB.MySeat = 0; });
			UiThread.Until(delegate { return GB.Players[2].Player != null && GA.Players[0].Player != null && GB.Players[0].Player != null; });
			UiThread.Do(delegate
			{
				Assert.Equal(A.MyID, GB.Players[2].Player.ID);
				Assert.Equal(B.MyID, GA.Players[0].Player.ID);
				Assert.Equal("Computer", GB.GetPlayerName(1));
				Assert.True(FindButton(GA.SetupForm, "Start").Enabled);
				GB.MySeat = -1;
				GB.Lobby.DoChat(2, "hello", ID);
			});
			UiThread.Until(delegate { return GA.Players[0].Player == null && GB.Players[0].Player == null; });
			UiThread.Until(delegate { return HasLine(GA, "bob: hello") && HasLine(GB, "bob: hello"); });

			// One who joins after a seat was left sees the computer there, as the owner does.
			UiThread.Do(delegate { B.LeaveGame(ID); });
			UiThread.Until(delegate { return B.GameObjects.Count == 0; });
			UiThread.Do(delegate { B.JoinGame(ID, ""); });
			UiThread.Until(delegate { return B.GameObjects[ID] != null && (GB = (BridgeGame)B.GameObjects[ID]).state == GameState.Setup; });
			UiThread.Do(delegate { Assert.Equal("Computer", GB.GetPlayerName(0)); });
		}

		static bool HasLine(BridgeGame g, string text)
		{
			foreach (TelvoNo.Components.Line l in ((SetupForm)g.SetupForm).Chat.Lines)
				if (l.Text == text)
					return true;
			return false;
		}

		[Fact]
		public void BiddingOffersLegalBidsAndEndsWithDeclarerAndContract()
		{
			Table(false);
			SitAndStart();
			UiThread.Until(delegate { return BidButton(GA, 0).Enabled; });
			UiThread.Do(delegate
			{
				for (int i = 0; i < BidPanel.bidnames.Length; i++)
					Assert.Equal(GA.bp.CanBid(i), BidButton(GA, i).Enabled);
				for (int i = 3; i <= GA.bp.highest; i++)
					Assert.False(BidButton(GA, i).Enabled);
			});
			PassToTheEnd();
			UiThread.Until(delegate
			{
				BidPanel bp = GA.bp;
				int side = bp.lastrealbid % 2, first = side;
				while (BidPanel.getSuit(bp.bids[first]) != BidPanel.getSuit(bp.highest))
					first += 2;
				return GA.declarer == (first + GA.dealer + 1) % 4 && GA.contract.bid == bp.highest;
			});
		}

		[Fact]
		public void PlayLeadsFromDeclarersLeftAndGivesEachTrickToItsWinner()
		{
			Table(false);
			SitAndStart();
			PassToTheEnd();
			PlayToTheEnd(null);
			UiThread.Do(delegate
			{
				TrickPanel tp = GA.tp;
				Assert.Equal((GA.declarer + 1) % 4, tp.Tricks[0].leader);
				Assert.Same(GA.Players[(GA.declarer + 2) % 4], GA.dummy);
				int[] won = new int[2];
				for (int k = 0; k < 13; k++)
				{
					Trick t = tp.Tricks[k];
					int best = 0;
					for (int i = 1; i < 4; i++)
					{
						int c = t.cards[i], b = t.cards[best];
						if ((c / 13 == b / 13 && c > b) || (c / 13 == GA.trumps && b / 13 != GA.trumps))
							best = i;
					}
					Assert.Equal(t.cards[0] / 13, t.suit);
					Assert.Equal((t.leader + best) % 4, t.winning);
					if (k < 12)
						Assert.Equal(t.winning, tp.Tricks[k + 1].leader);
					won[t.winning % 2]++;
				}
				Assert.Equal(won, GA.TricksWon);
			});
		}

		[Fact]
		public void DebriefScoresTheTricksTakenAndGoesOnToTheNextRound()
		{
			Table(false);
			SitAndStart();
			PassToTheEnd();
			PlayToTheEnd(null);
			int dealer = 0;
			UiThread.Do(delegate
			{
				dealer = GA.dealer;
				FindButton(GA.tp, "Click here to continue").PerformClick();
			});
			UiThread.Until(delegate { return GA.state == GameState.Debrief; });
			UiThread.Do(delegate
			{
				int side = GA.declarer % 2, need = BidPanel.getLevel(GA.contract.bid) + 6, taken = GA.TricksWon[side];
				if (taken >= need)
					Assert.True(GA.Score.Teams[side].contract > 0);
				else
					Assert.Equal((need - taken) * Score.points_undertricks[GA.contract.doublestate], GA.Score.Teams[1 - side].undertricks);
				FindButton(GA.dp, "Go to the next round").PerformClick();
			});
			UiThread.Until(delegate { return GA.state == GameState.Bidding && GA.dealer == dealer + 1; });
		}

		[Fact]
		public void ARemoteHumanIsAskedAndIsReplacedByTheComputerWhenLeaving()
		{
			Table(true);
			UiThread.Do(delegate { GB.MySeat = 1; });
			UiThread.Until(delegate { return GA.Players[1].Player != null; });
			SitAndStart();
			bool asked = false;
			// alice (South) opens 7NT, so she declares and bob (East) defends; bob passes when he is asked.
			UiThread.Until(delegate
			{
				if (BidButton(GA, 37).Enabled)
					BidButton(GA, 37).PerformClick();
				if (BidButton(GB, 0).Enabled)
				{
					asked = true;
					BidButton(GB, 0).PerformClick();
				}
				return FindButton(GA.bp, "Click here to proceed") != null;
			});
			Assert.True(asked);
			UiThread.Do(delegate { Assert.Equal(GA.bp.bids, GB.bp.bids); });

			// bob leaves while the table waits for his card; the computer plays East and the deal goes on.
			bool left = false;
			DateTime turn = DateTime.MinValue;
			PlayToTheEnd(delegate
			{
				if (turn == DateTime.MinValue && GA.tp.NextToPlay == 1)
					turn = DateTime.Now;
				if (!left && turn != DateTime.MinValue && DateTime.Now > turn.AddSeconds(1))
				{
					left = true;
					B.LeaveGame(ID);
				}
			});
			UiThread.Do(delegate
			{
				Assert.True(left);
				Assert.Null(GA.Players[1].Player);
				Assert.Equal(13, GA.TricksWon[0] + GA.TricksWon[1]);
			});
		}

		[Fact]
		public void LegalBidsAndTheDeclarerIsTheFirstOfTheSideToNameTheStrain()
		{
			Table(false);
			UiThread.Do(delegate
			{
				BidPanel bp = GA.bp;
				GA.state = GameState.Bidding;
				GA.dealer = 0;
				bp.Clear();
				bp.DoBid(0, 5);
				Assert.True(bp.CanBid(1));
				Assert.False(bp.CanBid(2));
				Assert.False(bp.CanBid(4));
				Assert.True(bp.CanBid(6));
				bp.DoBid(1, 1);
				Assert.True(bp.CanBid(2));
				Assert.False(bp.CanBid(1));
				bp.DoBid(2, 0);
				Assert.False(bp.CanBid(2));
				bp.DoBid(3, 6);
				Assert.Equal(0, bp.doublestate);
				bp.DoBid(4, 4);
				Assert.Equal(6, bp.highest);
				bp.DoBid(4, 0);
				Assert.False(bp.CanBid(1));
				bp.DoBid(5, 0);
				Assert.True(bp.CanBid(1));
				bp.DoBid(6, 10);
				bp.DoBid(7, 0);
				bp.DoBid(8, 0);
				bp.DoBid(9, 0);
				bp.NextBid();
			});
			// East opened hearts and West raised: East, not West, is declarer.
			UiThread.Until(delegate { return GA.declarer == 1 && GA.contract.bid == 10 && GA.trumps == 2; });

			UiThread.Do(delegate
			{
				GA.bp.Clear();
				for (int i = 0; i < 4; i++)
					GA.bp.DoBid(i, 0);
				GA.bp.NextBid();
			});
			// The computers may pass a new deal out again, so the dealer moves on at least once.
			UiThread.Until(delegate { return GA.dealer >= 1 && HasLine(GA, "Everyone passed, redealing"); });
		}

		[Fact]
		public void TricksGoToTheHighestCardOfTheSuitLedOrTheHighestTrump()
		{
			Table(false);
			UiThread.Do(delegate
			{
				TrickPanel tp = GA.tp;
				for (int i = 0; i < 4; i++)
					GA.Players[i].clear();
				for (int c = 0; c < 52; c++)
					GA.Players[c % 4].cards[c] = true;
				for (int i = 0; i < 4; i++)
					GA.Players[i].calcLengths();
				GA.declarer = 0;
				GA.contract.bid = 10;
				GA.trumps = 4;
				tp.Clear();
				Assert.Equal(1, tp.Tricks[0].leader);

				// No trumps: the ace of another suit does not beat the queen of the suit led.
				int[] cards = { 5, 10, 51, 4 };
				for (int i = 0; i < 4; i++)
					tp.DoCard(i, cards[i]);
				Assert.Equal(2, tp.Tricks[0].winning);
				tp.BumpTrick();
				Assert.Equal(new int[] { 1, 0 }, GA.TricksWon);
				Assert.Equal(2, tp.Tricks[1].leader);

				// Hearts are trumps: a small trump beats the suit led, and a higher trump beats it.
				GA.trumps = 2;
				cards = new int[] { 6, 27, 8, 9 };
				for (int i = 0; i < 4; i++)
					tp.DoCard(i, cards[i]);
				Assert.Equal(3, tp.Tricks[1].winning);
				Assert.True(GA.Players[3].voids[0]);
				Assert.False(GA.Players[0].cards[8]);
				tp.BumpTrick();
				cards = new int[] { 15, 32, 13, 30 };
				for (int i = 0; i < 4; i++)
					tp.DoCard(i, cards[i]);
				Assert.Equal(0, tp.Tricks[2].winning);
				Assert.True(GA.Players[0].voids[1]);

				// A card not in the hand is refused.
				tp.BumpTrick();
				tp.DoCard(0, 5);
				Assert.Equal(0, tp.Tricks[3].played);

				tp.currentTrick = 12;
				tp.Tricks[12] = new Trick(1);
				tp.Tricks[12].played = 4;
				tp.BumpTrick();
				Assert.Equal(new int[] { 2, 2 }, GA.TricksWon);
				Assert.NotNull(FindButton(tp, "Click here to continue"));
			});
		}

		/// <summary>
		/// Gives p these cards alone, as a new deal does.
		/// </summary>
		static void Deal(BridgePlayer p, params int[] cards)
		{
			p.clear();
			foreach (int c in cards)
				p.cards[c] = true;
			p.calcLengths();
		}

		[Fact]
		public void TheComputerJudgesEachDealAfreshAndKnowsItsOwnWinners()
		{
			Table(false);
			UiThread.Do(delegate
			{
				BidPanel bp = GA.bp;
				BridgePlayer east = GA.Players[1];
				int[] hand = { 0, 1, 2, 11, 12, 13, 14, 24, 26, 27, 36, 39, 40 };
				GA.dealer = 0;
				// East opens 1C and West jumps to 4C, so East thinks West strong.
				Deal(east, hand);
				bp.Clear();
				int[] calls = { 3, 0, 18, 0 };
				for (int i = 0; i < 4; i++)
					bp.DoBid(i, calls[i]);
				// Next deal West only answers 1D: 12 points with a diamond fit go no higher than 1NT.
				Deal(east, hand);
				bp.Clear();
				calls = new int[] { 3, 0, 4, 0 };
				for (int i = 0; i < 4; i++)
					bp.DoBid(i, calls[i]);
				Assert.Equal(7, east.GetAIBid(bp, 4).Value);
				Assert.True(east.i_have_winner(0));

				// North leads the two of clubs; East, void, with dummy after him, ruffs with his lowest trump.
				GA.trumps = 2;
				GA.declarer = 0;
				GA.contract.bid = 10;
				Deal(east, 14, 15, 27, 28, 41);
				Deal(GA.Players[2], 5, 6, 20);
				GA.dummy = GA.Players[2];
				Trick t = new Trick(0);
				t.cards[0] = 0;
				t.suit = 0;
				t.played = 1;
				Assert.Equal(27, east.GetCard(t, east).Value);
			});
		}

		[Fact]
		public void RubberScoring()
		{
			Table(false);
			UiThread.Do(delegate
			{
				Score s = new Score(GA);
				s.clear();
				// 1H made with an overtrick: 30 below the line, 30 above.
				s.addScore(Score.NS, 5, 8, 0);
				Assert.Equal(30, s.Teams[0].contract);
				Assert.Equal(30, s.Teams[0].overtricks);
				// 4S two down, not vulnerable: 50 a trick to the other side.
				s.addScore(Score.EW, 21, 8, 0);
				Assert.Equal(100, s.Teams[0].undertricks);
				// 2H doubled and made: 120 below the line is game, and the side is vulnerable.
				s.addScore(Score.NS, 10, 8, 1);
				Assert.Equal(150, s.Teams[0].contract);
				Assert.Equal(1, s.Teams[0].games);
				Assert.True(s.Teams[0].vulnerable);
				// One down vulnerable: 100; the part score moves to previous games.
				s.addScore(Score.NS, 21, 9, 0);
				Assert.Equal(100, s.Teams[1].undertricks);
				Assert.Equal(0, s.Teams[0].contract);
				// 3NT is game for the other side; a second game ends the rubber with 500.
				s.addScore(Score.EW, 17, 9, 0);
				Assert.Equal(100, s.Teams[1].contract);
				Assert.False(s.gameover);
				s.addScore(Score.NS, 21, 10, 0);
				Assert.True(s.gameover);
				Assert.Equal(500, s.Teams[0].bonuses);
				Assert.Equal(30 + 100 + 150 + 120 + 500, s.Teams[0].Total);

				// Two games to none: 750.
				s.clear();
				s.addScore(Score.EW, 11, 8, 0);
				s.addScore(Score.EW, 11, 8, 0);
				Assert.Equal(1, s.Teams[1].games);
				s.addScore(Score.EW, 22, 10, 0);
				Assert.True(s.gameover);
				Assert.Equal(750, s.Teams[1].bonuses);
			});
		}
	}
}
