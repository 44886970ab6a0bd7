/*
 * Chooses auction bids and card plays for one computer-controlled bridge seat, and draws that
 * seat's hand. Each player keeps its own card flags: held cards, cards it has seen played, suit
 * lengths, honour points per suit, and known voids. It also links to its partner and both
 * opponents, so the decision code can read their state through those links. GetAIBid works out an
 * opening, response or continuation bid from a points estimate and the tuning values in the shared
 * BridgeAI. GetCard picks a card by passing through a chain of heuristics that each return at once
 * when they apply, and getPlay can swap a chosen card for a low one. clear must run before a new
 * deal, because bidding treats points == -1 as "not yet counted".
 */
using System;
using System.Text;
using System.Drawing;
using TelvoNo.Net;
using TelvoNo.GameClient.GameTypes.Bridge.UI;
namespace TelvoNo.GameClient.GameTypes.Bridge
{
	/// <summary>
	/// Cards are numbered suit*13 + rank, with rank 12 the highest card of its suit, so card / 13
	/// gives the suit. Suit index 4 stands for no trumps wherever a suit is expected. Bid codes in
	/// this class follow 3 + suit + 5*(level-1): for example 7 is 1NT and 8 is two of suit 0. Code
	/// 0 is a pass, and codes 1 and 2 are treated as doubling bids.
	/// </summary>
	public class BridgePlayer
	{
		/// <summary>
		/// Total high-card points, or -1 until GetAIBid first counts them after clear.
		/// </summary>
		int points;
		/// <summary>
		/// Estimate of partner's points, built up from partner's bids and raised during later
		/// rounds but never lowered there.
		/// </summary>
		int partner_points;
		/// <summary>
		/// Seat number 0-3: (posn+2)%4 is the partner's seat and posn%2 picks the team.
		/// </summary>
		internal int posn;
		internal int no_of_cards;
		/// <summary>
		/// Indexed by card number; true while this hand holds the card.
		/// </summary>
		public bool[] cards = new bool[52];
		/// <summary>
		/// Cards this player has seen played, indexed by card number; the counting helpers subtract
		/// these from the 13 cards of a suit.
		/// </summary>
		public bool[] cardsgone = new bool[52];
		/// <summary>
		/// Per-suit card counts, kept current by calcLengths; slot 4 (no trumps) is always 0.
		/// </summary>
		int[] lengths = new int[5];
		/// <summary>
		/// Honour points per suit from calcSPoints; slot 4 is kept 0, so an NT bid never counts as
		/// support in a suit.
		/// </summary>
		int[] pts_by_suit = new int[5];
		/// <summary>
		/// Checked as zero or non-zero to tell whether this seat (or partner, via opposite.bids)
		/// has bid yet.
		/// </summary>
		internal int bids;
		/// <summary>
		/// Seat links used by every decision helper; all three must be set before bidding or play
		/// starts.
		/// </summary>
		public BridgePlayer opposite, left, right;
		internal bool isDummy { get { return game.dummy == this; } }
		/// <summary>
		/// True for the declaring side once dummy is known, because only then are partner's cards
		/// visible to this seat.
		/// </summary>
		public bool CanSeePartner { get { return isDummy || opposite.isDummy; } }
		/// <summary>
		/// Suits this seat has bid and suits partner has bid; only slots 0-3 are reset by clear.
		/// </summary>
		bool[] suits_shown = new bool[5];
		bool[] partner_suits_shown = new bool[5];
		/// <summary>
		/// Suits this player is known to be out of; slot 4 is set true in clear so no-trump lookups
		/// read as void.
		/// </summary>
		internal bool[] voids = new bool[5];
		internal TelvoNo.Net.Games.MemberInfo Player = null;
		/// <summary>
		/// Clickable areas for the cards drawn by the last PaintHand call; 13 slots are enough for
		/// a full hand.
		/// </summary>
		internal ActiveRegion[] regions = new ActiveRegion[13];
		/// <summary>
		/// The shared tuning object; its point thresholds and percent chances drive every bid and
		/// play choice.
		/// </summary>
		public BridgeAI ai;
		BridgeGame game;

		/// <summary>
		/// One generator shared by all players; rng.Next(100) &lt; value gives a percent chance for
		/// the AI's optional moves.
		/// </summary>
		public static Random rng = new Random();
		internal BridgePlayer(BridgeGame game)
		{
			this.game = game;
			ai = BridgeAI.ai;
		}
		/// <summary>
		/// Resets the hand for a new deal. Setting points to -1 makes the next GetAIBid count the
		/// hand's points again.
		/// </summary>
		public void clear()
		{
			for (int i = 0; i<52; i++)
			{
				cards[i] = false;
				cardsgone[i] = false;
			}
			for (int i = 0; i<5; i++)
			{
				lengths[i] = 0;
				pts_by_suit[i] = 0;
			}
			for (int i = 0; i<4; i++)
				voids[i] = false;
			voids[4] = true;
			points = -1;
			partner_points = 0;
			bids = 0;
			suits_shown[0] = suits_shown[1] = suits_shown[2] = suits_shown[3] = false;
			partner_suits_shown[0] = partner_suits_shown[1] = partner_suits_shown[2] = partner_suits_shown[3] = false;
		}
		/// <summary>
		/// Returns true when bp cannot hold any card of suit. For NT, a known void, or a visible
		/// hand (this one or dummy) the answer is direct. Otherwise this seat adds up the cards it
		/// has seen played, its own cards, and dummy's cards; if all 13 are accounted for, no other
		/// hand can hold one.
		/// </summary>
		internal bool PlayerHasNone(BridgePlayer bp, int suit)
		{
			if (suit>3) return true;
			if (bp.voids[suit]) return true;
			// Relies on bp.lengths being current, which calcLengths and remove keep up to date.
			if (bp == this || bp.isDummy) return (bp.lengths[suit]==0);
			int out_there = 0;
			for (int i = 0; i<13; i++)
			{
				if (cardsgone[i+suit*13])
					out_there++;
				if (cards[i+suit*13])   
					out_there++;
				// Dummy's cards are counted only when dummy is someone else, so this hand's own
				// cards are not counted twice.
				if (game.dummy != null && game.dummy != this && game.dummy.cards[i+suit*13])
					out_there++;
			}
			return out_there >= 13;
		}
		/// <summary>
		/// Here posn is the auction position, not the seat field: b.bids[posn-2] is partner's last
		/// call and b.bids[posn-4] this seat's previous call. Opening runs for the first two
		/// positions or when partner has not bid. Responding runs when partner has bid and this
		/// seat has not. Every other case is handled as a continuation. Each candidate bid is also
		/// checked against b.highest, so only calls that outbid the current highest are returned.
		/// </summary>
		public Bid GetAIBid(BidPanel b, int posn)

		{
			string action = "Nothing I can bid";
			// calcLengths refreshes the suit counts first, because best_suit and longest_suit
			// below read the lengths and pts_by_suit fields directly.
			pts_by_suit[4] = 0;
			calcLengths();
			game.DebugLog(1, "-- New Bid at position "+posn);
			// Points are counted once per deal; later rounds reuse the stored totals.
			if (points == -1)
			{
				points = calcPoints();
				pts_by_suit = calcSPoints();
			}
			// Length plus honour points in the best suit, the measure used for suit bids below;
			// for example five cards with 7 points gives 12.
			int trump_pts = lengths[best_suit]+pts_by_suit[best_suit];
			// Code 33+suit is the seven level (3 + suit + 30).
			if (lengths[longest_suit]==13 && b.highest < 33+longest_suit)
				return new Bid(33+longest_suit, "All of one suit");
			// posn < 2 also keeps the b.bids[posn-2] lookups in the other branches from running
			// with a negative index.
			if (posn < 2 || opposite.bids == 0)
			{
				game.DebugLog(2, "Opening with "+points+" pts");
				// Checks run from the strongest opening downward: 2-club convention, then
				// three-level, two-level and one-level bids, then long-suit bids. The first one
				// that fits wins.
				if (points >= ai.points_2C && b.highest < 8)
					return new Bid(8, "2 club convention ("+points+" points)");
				if (points >= ai.points_to_bid_3)
				{
					// An NT opening needs extra_points_NT over the threshold, no suit longer than
					// NT_maxsuitlen, and a percent chance of ai.NT.
					if (points >= ai.points_to_bid_3+ai.extra_points_NT && lengths[longest_suit]<=ai.NT_maxsuitlen && rng.Next(100) < ai.NT && b.highest < 17)
						return new Bid(17, "Balanced hand with plenty of points");
					if (trump_pts > ai.suit_pts_plus_len)
					{
						if (b.highest < best_suit+13)
							return new Bid(best_suit+13, Constants.suits[best_suit]+" is your best suit, enough points for 3 bid");
						// When the planned level is already taken, the AI goes one level higher
						// (+5) with probability ai.overbid.
						if (b.highest < best_suit+18 && rng.Next(100) < ai.overbid)
							return new Bid(best_suit+18, "Enough points for 3 bid, but only 4 is available");
					}
				}
				if (points >= ai.points_to_bid_2)
				{
					if (points >= ai.points_to_bid_2+ai.extra_points_NT && lengths[longest_suit]<=ai.NT_maxsuitlen && rng.Next(100) < ai.NT && b.highest < 12)
						return new Bid(12, "Balanced hand with plenty of points");
					if (trump_pts > ai.suit_pts_plus_len)
					{
						if (b.highest < best_suit+8)
							return new Bid(best_suit+8, Constants.suits[best_suit]+" is your best suit, enough points for 2 bid");
						if (b.highest < best_suit+13 && rng.Next(100) < ai.overbid)
							return new Bid(best_suit+13, "Enough points for 2 bid, but only 3 is available");
					}
				}
				if (points >= ai.points_to_bid)
				{
					game.DebugLog(2, "Opening with "+points+" pts, best suit is "+Constants.suits[best_suit]+" with PPL of "+trump_pts);
					if (points >= ai.points_to_bid+ai.extra_points_NT && lengths[longest_suit]<=ai.NT_maxsuitlen && rng.Next(100) < ai.NT)
						if (b.highest < 7)
							return new Bid(7, "Balanced hand with enough points for NT ("+(ai.points_to_bid+ai.extra_points_NT)+"; you have "+points+")");
					if (trump_pts >= ai.suit_pts_plus_len)
					{
						if (b.highest < best_suit+3)
							return new Bid(best_suit+3, Constants.suits[best_suit]+" is your best suit, enough points to bid");
						if (b.highest < best_suit+8 && rng.Next(100) < ai.overbid)
							return new Bid(best_suit+8, "Enough points for 1 bid, but only 2 is available");
					}
					else if (points >= ai.points_to_bid+ai.extra_points_NT && b.highest < 7)
						return new Bid(7, "Enough points to bid, but no good suit");
				}
				// Long-suit bids use lower point thresholds and rely on suit length instead: level
				// 3 is tried before level 2.
				if (lengths[longest_suit] >= ai.suitlen_3 && points >= ai.points_to_bid_3_long_suit)
				{
					if (b.highest < 13+longest_suit)
						return new Bid(13+longest_suit, "At least "+ai.suitlen_3+" cards and "+ai.points_to_bid_3_long_suit+" points in suit");
				}
				if (lengths[longest_suit] >= ai.suitlen_2 && points >= ai.points_to_bid_2_long_suit)
				{
					if (b.highest < 8+longest_suit)
						return new Bid(8+longest_suit, "At least "+ai.suitlen_2+" cards and "+ai.points_to_bid_2_long_suit+" points in suit");
				}
			}
			else if (bids == 0) // I didn't bid last time, partner has bid. Should I raise?
			{
				// Partner passed, so the hand is too weak to open alone and passes too.
				if (b.bids[posn-2] == 0)
					return new Bid(0, "Partner passed and we don't have enough to open");
				if (b.bids[posn-2] < 3)
					return new Bid(0, "I don't know what to do with a double!");
				int raise_level;
				// Partner's points are estimated from the opening level; levels above 3 leave the
				// earlier estimate unchanged.
				switch (BidPanel.getLevel(b.bids[posn-2]))
				{
					case 1:
						partner_points = ai.points_to_bid;
						break;
					case 2:
						partner_points = ai.points_to_bid_2;
						break;
					case 3:
						partner_points = ai.points_to_bid_3;
						break;
				}
				// Integer division truncates toward zero, so a combined total below pair_points
				// still gives level 1. For example, with pair_points 20 and pair_points_per_level
				// 3, 25 combined points give 1 + 5/3 = 2.
				raise_level = 1 + (points+partner_points-ai.pair_points)/ai.pair_points_per_level;
				game.DebugLog(2, "Responding, partner has "+partner_points+" pts, I have "+points+" pts. Max level is "+raise_level);
				action = "Not enough points for a response";
				if (b.bids[posn-2] >= 3)
					partner_suits_shown [BidPanel.getSuit(b.bids[posn-2])] = true;
				else partner_points = ai.points_to_bid;
				// A code % 5 of 2 marks an NT bid (7, 12, 17, ...).
				if (b.bids[posn-2] % 5 == 2) 	// partner bid NT
				{
					partner_points += ai.extra_points_NT;
					if (lengths[longest_suit] <= ai.NT_maxsuitlen)  // no void
					{
						// +10 raises partner's NT by two levels and +5 by one, for example 7 (1NT)
						// to 17 (3NT) or 12 (2NT).
						if (points >= ai.points_responder+ai.jump_bid && b.highest < b.bids[posn-2]+10)
							return new Bid(b.bids[posn-2]+10, "Balanced hand, points for 2 level raise in NT");
						if (points >= ai.points_responder+ai.extra_points_NT && b.highest < b.bids[posn-2]+5)
						{
							game.DebugLog(1, "raise 1 level NT");
							return new Bid(b.bids[posn-2]+5, "Balanced hand, points for 1 level raise in NT");
						}
					}
					else if (b.bids[posn-2] == 7 && lengths[best_suit] + pts_by_suit[best_suit] > ai.responder_pts_plus_len)
					{
						if (b.highest < best_suit+3)
							return new Bid(best_suit+3, "1NT opening asks for our best suit");
					}
				}
				// (bid-3) % 5 is partner's suit; support counts this hand's length plus honour
				// points in that suit.
				if (points >= ai.points_responder)
				{
					if (lengths[(b.bids[posn-2]-3) % 5] + pts_by_suit[(b.bids[posn-2]-3) % 5] >= ai.responder_pts_plus_len)
					{
						// Raises are only made over partner's one-level bids (codes below 8).
						if (points >= ai.points_responder+ai.jump_bid && b.highest < b.bids[posn-2]+10 && b.bids[posn-2] < 8)
							return new Bid(b.bids[posn-2]+10, "Points and cards for 2 level raise in suit");
						if (b.highest < b.bids[posn-2]+5 && b.bids[posn-2] < 8)
							return new Bid(b.bids[posn-2]+5, "Points and cards for 1 level raise in suit");
						action = "I'd like to raise, but can't";
                    }
                    // A new suit needs a minimum length and a combined length-plus-points score
                    // before it is shown.
                    if (lengths[best_suit] + pts_by_suit[best_suit] >= ai.responder_newsuit_pts_plus_len &&
					    lengths[best_suit] >= ai.responder_newsuit_minlen)
					{
						// raise is the lowest level at which best_suit can still be bid. For
						// example, highest 8 with best_suit 2 gives raise (8+3-2)/5 = 1, so
						// best_suit-2+5 = 5; that does not outbid 8, so the two-level code
						// best_suit+8 = 10 is used instead.
						int raise = ((b.highest+3-best_suit)/5);
						if (raise <= raise_level)
						{
							// The jump bid best_suit+3+raise*5 is one level above the cheapest
							// call in that suit.
							if (points >= ai.points_responder+ai.jump_bid && pts_by_suit[best_suit]+lengths[best_suit]>=ai.responder_newsuit_pts_plus_len+ai.jump_bid  && b.highest < best_suit+8)
								return new Bid(best_suit+3+raise*5, "Points for jump bid in new suit");
							else if (b.highest < best_suit-2+raise*5)
								return new Bid(best_suit-2+raise*5, "Prefer "+Constants.suits[best_suit]);
							else if (b.highest < best_suit+8)
								return new Bid(best_suit+8, "Prefer "+Constants.suits[best_suit]+" so introduce it");
						}
						action = "I'd like to switch to "+Constants.suits[best_suit]+", but can't";
					}
					else if (b.bids[posn-2] % 5 != 2) // NT -> anything
					{
						action = "Enough points, but I can't find a response";// else bid NT if necessary
						// NT is offered only if every suit except partner's has at least
						// responder_pts_plus_len honour points.
						bool easy = true;
						for (int i = 0; i<4; i++)
						{
							if (i != BidPanel.getSuit(b.bids[posn-2]) && pts_by_suit[i] < ai.responder_pts_plus_len)
							{
								easy = false;
								break;
							}
						}
						if (easy)
						{
							// Steps up from 1NT (7) in fives to the lowest NT code above
							// b.highest; for example highest 10 gives 12 (2NT) at level 2.
							int min_bid = 7;
							int min_level = 1;
							while(min_bid <= b.highest)
							{
								min_bid += 5;
								min_level++;
							}
							if (min_level > raise_level)
							{
								action = "I'd like to bid "+raise_level+"NT but I can't";
							}
							else
								return new Bid(min_bid, "Anything but "+Constants.suits[BidPanel.getSuit(b.bids[posn-2])]+" will do!");
						}
					}
				}
			}
			else // bids have been made. What do I do?
			{
				// Records the suits both partners have shown; later new-suit searches skip these
				// suits.
				if (b.bids[posn-2] > 2)
					partner_suits_shown [BidPanel.getSuit(b.bids[posn-2])] = true;
				// If this seat's previous call was a pass or a double, it passes with an empty
				// reason.
				if (b.bids[posn-4] > 2)
					suits_shown [BidPanel.getSuit(b.bids[posn-4])] = true;
				else
					return new Bid(0, "");
				// The highest bid is still this seat's own previous call, so nothing has changed
				// since then.
				if (b.highest == b.bids[posn-4])
					return new Bid(0, "Partner passed, so let the double be (and hope!)");
				int min_pts;
				if (b.bids[posn-4] == 0)
					min_pts = 0;
				else
				{
					// Each five-code step partner moved above this seat's bid counts as one jump
					// of ai.jump_bid points. A change of suit adds the new-suit point margin on
					// top.
					min_pts = ai.points_responder + (((b.bids[posn-2] - b.bids[posn-4])/5) * ai.jump_bid);
					if (BidPanel.getSuit(b.bids[posn-2]) != BidPanel.getSuit(b.bids[posn-4]))
						min_pts += ai.responder_newsuit_pts_plus_len-ai.responder_newsuit_minlen;
				}
				if (min_pts > partner_points)
					partner_points = min_pts;
				// Same level formula as the response, now using the updated estimate of partner's
				// points.
				int max_level = 1 + (points+partner_points-ai.pair_points)/ai.pair_points_per_level;
				game.DebugLog(2, "Continuing, partner has "+partner_points+" pts, I have "+points+" pts. Max level is "+max_level);
				// Codes from 8 up are two-level and from 13 up are three-level bids; each level
				// needs another pair_points_per_level combined points.
				if (b.highest >= 8 && points+partner_points < ai.pair_points+ai.pair_points_per_level)
					return new Bid(0, "Not enough points to keep bidding");
				if (b.highest >= 13 && points+partner_points < ai.pair_points+2*ai.pair_points_per_level)
					return new Bid(0, "Not enough points to keep bidding");
				// The highest bid is not partner's, so an opponent has bid over it.
				if (b.highest != b.bids[posn-2])
				{
					if (b.bids[posn-3] != 0 && b.bids[posn-2] == 0)
						return new Bid(0, "Partner indicates not enough points to continue by passing");
					if (b.bids[posn-2] == 0 && (b.highest-b.bids[posn-4]) < 5)
					{
						// not bought yet, but partner is happy to see it bought
						// is the risk of getting doubled too high?
						int x = ai.points_to_bid + ai.points_per_level*BidPanel.getLevel(b.bids[posn-4]);
						// Competes one level higher in this seat's own suit, either by ai.overbid
						// chance or when this hand alone covers x minus partner's estimated
						// points.
						if (rng.Next(100) < ai.overbid || points >= x-partner_points)
						{
							return new Bid(b.bids[posn-4] + 5, "Opponents have pushed us up - keep going!");
						}
						return new Bid(0, "Not enough points to keep fighting");						
					}
				}
				if (b.bids[posn-2] > 0 && b.bids[posn-2] < 3)
					return new Bid(0, "I don't understand doubling");
				// Partner raised this seat's suit. The combined level is capped at the game level
				// unless there is enough strength for a slam.
				if (BidPanel.getSuit(b.bids[posn-2]) == BidPanel.getSuit(b.bids[posn-4]))
				{
					game.DebugLog(2, "raised in suit "+BidPanel.getSuit(b.bids[posn-2])+"; total pts is "+(points+partner_points));
					if (max_level > GetGameBid(BidPanel.getSuit(b.bids[posn-2])))
					{
						if (points+partner_points < 35) // max hand for 6 bid
						{
							max_level = GetGameBid(BidPanel.getSuit(b.bids[posn-2])); // not enough for slam
							action = BidPanel.bidnames[b.bids[posn-2]]+" is already game, not enough for slam";
						}
					}
					// Confirming the fit means bidding the same suit one level up (+5).
					if (BidPanel.getLevel(b.bids[posn-2]) < max_level)
						return new Bid(b.bids[posn-2]+5, "Confirm fit in suit; ask partner for game");
				}
				else if (BidPanel.getSuit(b.bids[posn-2]) == 4)
				{
					// Partner bid NT: pass once that NT level already reaches game.
					if (BidPanel.getLevel(b.bids[posn-2]) >= GetGameBid(4))
						return new Bid(0, BidPanel.getLevel(b.bids[posn-2])+"NT is already game");
					// Gives the next NT code above b.highest: highest 10 gives 2 + (13/5)*5 = 12,
					// and highest 12 gives 2 + 3*5 = 17.
					int nt_bid = 2 + ((b.highest+3)/5)*5;
					if (BidPanel.getLevel(nt_bid) <= max_level)
						return new Bid(nt_bid, "Raise in NT");
					action = "Can't raise in NT, level is too high";
				}
				else
				{
					// Partner introduced a new suit; it is supported when this hand has the points
					// and the length-plus-points in that suit.
					if (BidPanel.getLevel(b.bids[posn-2]) > max_level)
						return new Bid(0, "Can't try a new suit at this level");
					if (points >= ai.points_responder &&
						lengths[BidPanel.getSuit(b.bids[posn-2])] + pts_by_suit[BidPanel.getSuit(b.bids[posn-2])] >=
							ai.responder_pts_plus_len)
					{
						if (BidPanel.getLevel(b.bids[posn-2]) >= GetGameBid(BidPanel.getSuit(b.bids[posn-2])))
							return new Bid(0, BidPanel.bidnames[b.bids[posn-2]]+" is already game");
						if (BidPanel.getLevel(b.bids[posn-2]) < max_level)
							return new Bid(b.bids[posn-2]+5, "Fit in "+Constants.suits[BidPanel.getSuit(b.bids[posn-2])]+" so confirm it");
						action = "Fit, but we're too high to acknowledge";
					}
					// Tries suits neither partner has shown, at each level up to max_level;
					// j*5-2+i is level j of suit i.
					for (int i = 0; i<4; i++)
					{
						if (!suits_shown[i] && !partner_suits_shown[i] && pts_by_suit[i] + lengths[i]>=ai.suit_pts_plus_len)
						{
							for (int j = 1; j<=max_level; j++)
							{
								if (b.highest < j*5-2+i)
									return new Bid(j*5-2+i, "Try another suit until there's a fit");
							}
						}
					}
					// i*5+2 is the NT code at level i; the lowest one that outbids b.highest is
					// chosen.
					for (int i = 1; i<=max_level; i++)
					{
						if (b.highest < i*5+2)
							return new Bid(i*5+2, "No suit fits, so NT is best");
					}
				}
			}
			// Reaching this line means no rule produced a bid, so the pass carries the last
			// recorded reason.
			return new Bid(0, action);
		}
		/// <summary>
		/// Returns how many tricks above six this seat's side needs to reach game in suit. On a
		/// fresh game the table value is used. Otherwise the loop adds the per-trick score (indexed
		/// by suit and double state) to the side's below-the-line score plus the first-trick value
		/// until it reaches 100. The do-while means the result is at least 1.
		/// </summary>
		internal int GetGameBid(int suit)
		{
			if (game.Score.new_game)
				return Constants.game_bid[suit];
			else
			{
				int points = game.Score.Teams[posn%2].BelowLine + Score.points_tricks[suit];
				int level = 0;
				do {
					level++;						
					// suit+5*(1+doublestate) selects the per-trick value row for the current
					// contract's double state.
					points += Score.points_tricks[suit+5*(1+game.contract.doublestate)];
				} while (points < 100);
				game.DebugLog(5, "Game bid for "+posn+" in "+Constants.suits[suit]+" is "+level);					
				return level;
			}
		}
		/// <summary>
		/// Takes a played card out of the hand and keeps the suit lengths current.
		/// </summary>
		internal void remove(int card)
		{
			cards[card] = false;
			calcLengths();
		}
		/// <summary>
		/// Standard 4-3-2-1 high-card count over the four real suits.
		/// </summary>
		public int calcPoints()
		{
			int[] sp = calcSPoints();
			return sp[0]+sp[1]+sp[2]+sp[3];
		}
		/// <summary>
		/// Counts each 13-card block separately and rebuilds no_of_cards; lengths[4] is reset to 0.
		/// </summary>
		public void calcLengths()
		{
			no_of_cards = 0;
			lengths[0]=lengths[1]=lengths[2]=lengths[3]=lengths[4] = 0;
			for (int i = 0; i<13; i++) if (cards[i]) { lengths[0]++; no_of_cards++; }
			for (int i = 13; i<26; i++) if (cards[i]) { lengths[1]++; no_of_cards++; }
			for (int i = 26; i<39; i++) if (cards[i]) { lengths[2]++; no_of_cards++; }
			for (int i = 39; i<52; i++) if (cards[i]) { lengths[3]++; no_of_cards++; }
		}
		/// <summary>
		/// Returns a new array, leaving the stored points untouched. The top four ranks of each
		/// suit score 4, 3, 2 and 1, and slot 4 stays 0.
		/// </summary>
		int[] calcSPoints() 
		{
            int[] p = new int[5];
			if (cards[12]) { p[0]+=4; }
			if (cards[25]) { p[1]+=4; }
			if (cards[38]) { p[2]+=4; }
			if (cards[51]) { p[3]+=4; }
			if (cards[11]) { p[0]+=3; }
			if (cards[24]) { p[1]+=3; }
			if (cards[37]) { p[2]+=3; }
			if (cards[50]) { p[3]+=3; }
			if (cards[10]) { p[0]+=2; }
			if (cards[23]) { p[1]+=2; }
			if (cards[36]) { p[2]+=2; }
			if (cards[49]) { p[3]+=2; }
			if (cards[9]) { p[0]+=1; }
			if (cards[22]) { p[1]+=1; }
			if (cards[35]) { p[2]+=1; }
			if (cards[48]) { p[3]+=1; }
			return p;
		}
		/// <summary>
		/// Ties go to the lowest suit index because the comparison is strict.
		/// </summary>
		int longest_suit 
		{ get {
				int longest = 0;
				for (int i = 1; i<4; i++)
					if (lengths[i] > lengths[longest])
						longest = i;
				return longest;
			}
		}	
		/// <summary>
		/// Longest suit other than trumps. If suit 0 is trumps, the first pass moves the candidate
		/// to suit 1, so trumps are never returned when the trump suit is 0-3. With NT (trumps 4)
		/// it matches longest_suit.
		/// </summary>
		int longest_suit_NT 
		{ get {
				int longest = 0;
				for (int i = 1; i<4; i++)
				{
                    if (longest == game.trumps)
						longest = i;
                    if (i != game.trumps)
                    {
                        if (lengths[i] > lengths[longest])
							longest = i;
                    }
                }
				return longest;
			}
		}
		/// <summary>
		/// Ties go to the lowest suit index; void suits score 0 and so win.
		/// </summary>
		int shortest_suit 
		{ get {
				int shortest = 0;
				for (int i = 1; i<4; i++)
					if (lengths[i] < lengths[shortest])
						shortest = i;
				return shortest;
			}
		}
		/// <summary>
		/// Same skip-trumps scheme as longest_suit_NT.
		/// </summary>
		int shortest_suit_NT
		{ get
			{
				int shortest = 0;
				for (int i = 1; i<4; i++)
				{
					if (shortest == game.trumps)
						shortest = i;
					if (i != game.trumps)
                    {
                        if (lengths[i] < lengths[shortest])
							shortest = i;
                    }
                }
				return shortest;
			}
		}
		/// <summary>
		/// Compares length plus pts_by_suit from the fields, so it depends on GetAIBid having
		/// filled pts_by_suit and the lengths being current.
		/// </summary>
		int best_suit 
		{ get {
				int best = 0;
				calcSPoints();
				for (int i = 1; i<4; i++)
					if (pts_by_suit[i]+lengths[i] > pts_by_suit[best]+lengths[best])
						best = i;
				return best;
			}
		}
		/// <summary>
		/// Lowest length plus pts_by_suit among the four suits, with ties going to the lowest
		/// index.
		/// </summary>
		int worst_suit 
		{ get {
				int worst = 0;
				calcSPoints();
				for (int i = 1; i<4; i++)
				{
					if (pts_by_suit[i]+lengths[i] < pts_by_suit[worst]+lengths[worst])
						worst = i;
				}
				return worst;
			}
		}
		/// <summary>
		/// Scans from the top rank down and returns the card number, or -11 when the suit is empty.
		/// </summary>
		public int highest_card(int suit)
		{
			for (int i = suit*13+12; i>=suit*13; i--)
				if (cards[i])
					return i;
			return -11;
		}
		/// <summary>
		/// Scans from the bottom rank up; -1 when the suit is empty.
		/// </summary>
		public int lowest_card(int suit)
		{
			for (int i = suit*13; i<suit*13+13; i++)
				if (cards[i])
					return i;
			return -1;
		}
		public bool we_have_winner(int suit)
		{
			return (i_have_winner(suit) || partner_has_winner(suit));
		}
		/// <summary>
		/// True when the highest card of the suit not yet played is in this hand.
		/// </summary>
		public bool i_have_winner(int suit)
		{
			int i, highest = -1;
			for (i = suit*13+12; i>=suit*13; i--)
				if (!cardsgone[i])
				{
					highest = i;
					break;
				}
			if (highest == -1)
				return false;  // no cards left!
			return cards[highest];
		}
		/// <summary>
		/// Finds the highest card of the suit that is neither played nor held here, then decides
		/// from what is known whether partner holds it. Without firm evidence, such as dummy's
		/// visible cards, known voids or partner's bidding, it answers false.
		/// </summary>
		public bool partner_has_winner(int suit)
		{
			int highest_out = -1;
			for (int i = suit*13+12; i>=suit*13; i--)
				if (!cardsgone[i] && !cards[i])
				{
					highest_out = i;
					break;
				}
			if (highest_out == -1)
				return false;  // no cards left!
			// If we are playing a contract for dummy
			if (isDummy || opposite.isDummy)
			{
				// If our partner has that card, return true;
				opposite.calcLengths();
				// When partner's hand is visible, the answer comes straight from partner's cards.
				if (opposite.cards[highest_out]) return true;
				// If our partner doesn't have any cards in the suit we're looking at, return false
				if (opposite.lengths[suit] == 0) return false;
			}
			// If declarer still has it, it's not our winner
			if (game.dummy != null && game.dummy.cards[highest_out])
				return false;
			// If it's still out there:
			// If our partner is out, return false
			if (opposite.voids[suit]) 
				return false;
			// If dummy is out, return true since we know partner has it
			if (game.dummy != null && game.dummy.opposite.voids[suit])
				return true;
			// Check if he has shown that suit -- but this might not be relevant
			if (partner_suits_shown[suit])
				return true;
			return false; // If there's no evidence, we don't know!
		}
		/// <summary>
		/// Number of suit cards not held here and not seen played, optionally also leaving out
		/// dummy's visible cards; -1 for a suit index outside 0-3.
		/// </summary>
		protected int cards_out_there_in_suit(int suit, bool exclude_dummy)
		{
			if (suit < 0 || suit > 3) return -1;
			int total = 13;
			for (int i = suit*13; i<(suit*13+13); i++)
			{
				if (cards[i] || cardsgone[i])
					total--;
				if (exclude_dummy && game.dummy != null && game.dummy.cards[i])
					total--;
			}
			return total;
		}
		/// <summary>
		/// Low estimate of the cards the opponents hold in suit. On the declaring side it is exact:
		/// 13 minus own, played and partner's cards. For defenders it splits the unseen cards
		/// between the possible holders, rounding down.
		/// </summary>
		protected int cards_opponents_in_suit_L(int suit)
		{
			if (suit < 0 || suit > 3) return -1;
			int total = 13;
			if (opposite.isDummy || isDummy)
			{
				for (int i = suit*13; i<(suit*13+13); i++)
				{
					if (cards[i] || cardsgone[i]|| opposite.cards[i])
						total--;
				}
				return total;
			}
			int dummy_cards = 0;
			int voidcount = 3;
			// When partner is known void, every unseen card is with declarer or dummy.
			if (opposite.voids[suit]) return cards_out_there_in_suit(suit, false);
			// voidcount starts at three possible holders (partner, dummy, declarer) and drops by
			// one for each of dummy and declarer known void. It never drops below 1, so the
			// division cannot be by zero.
			if (game.dummy != null && game.dummy.voids[suit]) voidcount--;
			if (game.dummy != null && game.dummy.opposite.voids[suit]) voidcount--;
			// Opponents get voidcount-1 shares of voidcount. For example, 7 unseen cards with no
			// known voids give 7*2/3 = 4.
			total = (cards_out_there_in_suit(suit, false)*(voidcount-1))/voidcount;
			if (game.dummy != null)
			{
				for (int i = suit*13; i<(suit*13+13); i++)
				{
					if (game.dummy.cards[i])
						dummy_cards++;
				}
			}
			// The estimate is never below the cards visibly in dummy.
			if (dummy_cards > total)
				total = dummy_cards;
			return total;
		}
		/// <summary>
		/// High estimate, the same as cards_opponents_in_suit_L except for rounding up. For
		/// example, 7 unseen cards give (14+2)/3 = 5 instead of 4.
		/// </summary>
		protected int cards_opponents_in_suit_H(int suit)
		{
			if (suit < 0 || suit > 3) return -1;
			int total = 13;
			if (opposite.isDummy || isDummy)
			{
				for (int i = suit*13; i<(suit*13+13); i++)
				{
					if (cards[i] || cardsgone[i]|| opposite.cards[i])
						total--;
				}
				return total;
			}
			int dummy_cards = 0;
			int voidcount = 3;
			if (opposite.voids[suit]) return cards_out_there_in_suit(suit, false);
			if (game.dummy != null && game.dummy.voids[suit]) voidcount--;
			if (game.dummy != null && game.dummy.opposite.voids[suit]) voidcount--;
			total = (cards_out_there_in_suit(suit, false)*(voidcount-1)+(voidcount-1))/voidcount;
			if (game.dummy != null)
			{
				for (int i = suit*13; i<(suit*13+13); i++)
				{
					if (game.dummy.cards[i])
						dummy_cards++;
				}
			}
			if (dummy_cards > total)
				total = dummy_cards;
			return total;
		}
		/// <summary>
		/// Estimates how many cards of suit player p holds. Dummy is exact and a known void is 0.
		/// Otherwise the unseen cards (not here, not played, not in dummy) are split with the other
		/// hidden seat. If that seat is void, p has them all; otherwise p gets half, with a floor
		/// of 1. For example, 1 or 2 unseen cards give 1, and 5 give 25/10 = 2.
		/// </summary>
		protected int CardsPlayer(BridgePlayer p, int suit)
		{
			if (p.isDummy) // we know dummy's cards
				return p.lengths[suit];

            if (p.voids[suit]) return 0; // we know void
			int pos_cards = cards_out_there_in_suit(suit, true);
			// Picks the seat that is neither this one, p, nor dummy, meaning the other hidden
			// hand.
			BridgePlayer p1 = OtherPlayer(this, p, this.game.dummy);
			if (p1.voids[suit])  // we know he can't have any
				return pos_cards;
			int cards_in_suit_scale = 5; // 5 is a magic number!
			int ratio = pos_cards*cards_in_suit_scale;
			// ratio is in (3, 10] when pos_cards is 1 or 2.
			if (ratio <= cards_in_suit_scale*2 && ratio > 3) return 1;
			return ratio / (cards_in_suit_scale*2);
		}
		public static int suit_of(int card)
		{
			return card/13;
		}
		/// <summary>
		/// Formats a card as rank name, dash, suit name; numbers outside 0-52 are shown in double
		/// angle brackets.
		/// </summary>
		public static string formatCard(int card)
		{
			if (card >= 0 && card <= 52)
				return Constants.cardnames[card%13]+"-"+Constants.suits[suit_of(card)];
			return "<<"+card+">>";
		}
		/// <summary>
		/// Lists the held ranks of one suit from low to high, each followed by a space.
		/// </summary>
		public static string formatSuit(int suit, bool[] held)
		{
			StringBuilder suitstring = new StringBuilder();
			for (int i = suit*13; i<(suit+1)*13; i++)
			{
				if (held[i])
					suitstring.Append(Constants.cardnames[i%13]+" ");
			}
			return suitstring.ToString();
		}
		/// <summary>
		/// Declaring-side adjustment used when cashing. When at most one card is on the trick, it
		/// walks the led suit from the top. The first card that is neither held here nor played
		/// decides: if it is the card led, the planned card stands; if partner holds it, this hand
		/// plays its lowest card instead; otherwise the planned card stands.
		/// </summary>
		public Card getPlay(Card card, Trick t)
		{
			if (isDummy || opposite.isDummy)
			{
				if (t.played <= 1)
				{
					for (int i = suit_of(card.Value)*13+12; i>=lowest_card(suit_of(card.Value)); i--)
					{
						if (!cards[i] && !cardsgone[i])
						{
							if (t.cards[0] == i) break;
							if (opposite.cards[i])
								return new Card(lowest_card(suit_of(card.Value)), "Playing low to partner's "+formatCard(i));
							if (!cardsgone[i])
								break;
						}
					}
				}
			}
			return card;
		} 
		/// <summary>
		/// Chooses the card that p plays to trick t. Counting helpers and cardsgone are read from
		/// this instance, while hands, lengths and voids go through p. Three branches cover leading
		/// (t.suit == -1), being void in the led suit, and following suit. Each heuristic returns
		/// as soon as it finds a card, so the order of the checks sets their priority.
		/// </summary>
		public Card GetCard(Trick t, BridgePlayer p)
		{
			int my_tricks;
			// Declarer's side needs level+6 tricks; defenders need 8-level to defeat the contract.
			// For example, a four-level contract needs 10 tricks for declarer and 4 for the
			// defence.
			if (game.declarer%2 == p.posn%2)
				my_tricks = BidPanel.getLevel(game.contract.bid)+6;
			else 
				my_tricks = 8-BidPanel.getLevel(game.contract.bid);
			int tricks_won = game.TricksWon[p.posn%2];
			game.DebugLog(99, "short: "+Constants.suits[p.shortest_suit]+"; long: "+Constants.suits[p.longest_suit]+"; trumps: "+Constants.suits[p.game.trumps]+"; trick suit = "+t.suit+"; tricks won "+tricks_won+"/"+my_tricks);
			if (t.suit == -1)
			{ // no board on, first player
				// Drawing trumps needs a trump suit, a visible partner, the ai.run_trumps chance,
				// opponents still holding trumps, and trump length that beats the opponents' low
				// estimate.
				if (game.trumps < 4 && p.CanSeePartner && rng.Next(100) < ai.run_trumps && cards_opponents_in_suit_H(game.trumps) > 0
					&& p.lengths[game.trumps]>0 && p.lengths[game.trumps] + p.opposite.lengths[game.trumps]>1 &&
					(cards_opponents_in_suit_L(game.trumps) < p.lengths[game.trumps]*2 || cards_opponents_in_suit_L(game.trumps) < p.opposite.lengths[game.trumps]*2))
				{
					game.DebugLog(1, "running trumps; "+cards_opponents_in_suit_H(game.trumps)+" left");
					// The scan stops at the first unplayed trump. If this hand holds it, that card
					// is recorded as highest and led. If partner holds it, a low trump is led so
					// that partner can draw. Otherwise nothing is led, because an opponent holds
					// the top trump.
					int highest = -1;
					for (int i = game.trumps*13+12; i>=game.trumps*13; i--)
					{
						if (p.cards[i])
						{
							highest = i;
						}
						if (!cardsgone[i])
						{
							if (!p.opposite.cards[i])
								break;
							int low = p.lowest_card(game.trumps);
							return new Card(low, "Let partner draw trumps");
						}
					}
					if (highest >= 0)
						return new Card(highest, "Run high trumps as declarer");
					game.DebugLog(2, "... trump left is too large");
				}
				// Look for anything but trumps
				if (p.lengths[p.longest_suit_NT] == 0)
				{
					// Only trumps remain in hand, so the highest trump is led.
					return new Card(p.highest_card(game.trumps), "Only trumps left");
				}
				// Else look for opponents out of everything but trumps
				if (cards_opponents_in_suit_H(game.trumps) <= 0)
				{
					// With opponents out of trumps, a void here plus a partner winner in that suit
					// leads to an entry to partner in another suit where partner also has the
					// winner.
					for (int i = 0; i<4; i++)
					{
						if (i != game.trumps) // Trumps have already been checked
						{
							if (p.lengths[i] == 0)  // If we have a void in that suit
							{
								if (p.partner_has_winner(i))
								{
									for (int j = 0; j<4; j++)
									{
										if (i!=j && p.lengths[j] != 0 && p.partner_has_winner(j))
										{
											int card = p.lowest_card(j);
											// When partner's hand is visible, the lead must be
											// below partner's top card so that partner can win it.
											if (!p.CanSeePartner || card <= p.opposite.highest_card(j))
												return new Card(card, "Give lead to partner, who can run "+Constants.suits[i]);
                                        }
									}
                                }
                            }
							else
							{
								game.DebugLog(2, "testing suit "+Constants.suits[i]+"; opponents have "+cards_opponents_in_suit_H(i)
									+" of "+cards_out_there_in_suit(i, false));
								// No unseen cards left in this suit means this hand holds every
								// remaining card, so it is led from the top.
								if (cards_out_there_in_suit(i, false) == 0)
								{
									for (int j = i*13+12; j>=i*13; j--)
									{
										if (p.cards[j])
											return new Card(j, "Run partner's void suit "+Constants.suits[i]);
									}
								}
							}
                        }
                    }
					for (int i = 0; i<4; i++)
					{ // check each suit -- not trumps!
						if (p.lengths[i] != 0 && i != game.trumps)
						{
							// A suit is treated as safe to run when each opponent either may still
							// follow or is known to have no trumps to ruff with.
							if (!p.PlayerHasNone(p.left, i) || p.PlayerHasNone(p.left, game.trumps)) 
							{
								if (!p.PlayerHasNone(p.right, i) || p.PlayerHasNone(p.right, game.trumps))
								{
									if (cards_opponents_in_suit_H(i) == 0)
									{
										game.DebugLog(1, "running suit "+Constants.suits[i]);
										for (int j = i*13+12; j>=i*13; j--)
										{
											if (p.cards[j])
												return new Card(j, "Run "+Constants.suits[i]);
											// If a visible partner holds the top card first, the
											// lead is low to partner, except when partner has a
											// singleton and this hand has length.
											if (p.CanSeePartner && p.opposite.cards[j])
											{
												// hack for wrong hand syndrome
												if (p.opposite.lengths[i] == 1 && p.lengths[i] > 1)
													break;
												return new Card(p.lowest_card(i), "Run "+Constants.suits[i]+" through partner's winner");
											}
										}
										game.DebugLog(1, "... wrong hand syndrome");
                                    }
                                }
                            }
                        }
                    }									
                }
                // DEAL WITH OPPOSITE BEING DUMMY
                if (p.opposite.isDummy || p.isDummy) // 2 hands
                {
					// On the declaring side, a suit where partner is void but still has trumps is
					// led from the bottom so partner can ruff.
					int void_suit = p.opposite.shortest_suit;
                    if (game.trumps <= 3 && p.opposite.lengths[void_suit] == 0 && p.lengths[void_suit] > 0 && p.opposite.lengths[game.trumps] > 0)
					{
						game.DebugLog(1, "playing suit "+Constants.suits[void_suit]+" for partner to trump; I have "+p.lengths[void_suit]);
						for (int i = void_suit*13; i<void_suit*13+13; i++)
						{
							if (p.cards[i])
								return new Card(i, "For partner to trump");
						}
					}
                }
				else
				{
					if (game.trumps <= 3 && !p.PlayerHasNone(p.opposite, game.trumps)) 
					{
						// use my cards in a suit where partner is void to let her trump
                        for (int i = 0; i<4; i++) 
                        {
							// For defenders, a suit partner cannot hold is led low for a ruff,
							// provided the right-hand opponent is not also known to be out of it.
							if (p.PlayerHasNone(p.opposite, i) && p.lengths[i]>0 && !p.PlayerHasNone(p.right, i))
							{
								// partner is void in i
								int low = p.lowest_card(i);
								game.DebugLog(2, "playing to partner void in "+Constants.suits[i]);
								return new Card(low, "Hope partner can trump from void");
                            }
                        }
					}
				}
				if (rng.Next(100) < ai.run_other)
				{
					// && binds tighter than ||: either opponents have no trumps at all, or
					// opponents hold at least two of the longest side suit and neither can ruff
					// it.
					if  (cards_opponents_in_suit_H(game.trumps) <= 0 || cards_opponents_in_suit_L(p.longest_suit_NT)>=2 &&
					     (!p.PlayerHasNone(p.left, p.longest_suit_NT) || p.PlayerHasNone(p.left, game.trumps)) && (!p.PlayerHasNone(p.right, p.longest_suit_NT) || p.PlayerHasNone(p.right, game.trumps) ))
					{
						// Next see if I hold the highest card among the left opponent's cards in their nonvoid suits
						int highest = -1;
						for (int i = p.longest_suit_NT*13+12; i>=p.longest_suit_NT*13; i--)
						{
							if (p.opposite.isDummy || p.isDummy)
                            {
								if (p.opposite.cards[i])
                                {
									int low = p.lowest_card(p.longest_suit_NT);
									game.DebugLog(2, "Running to partner with "+formatCard(low));
									return new Card(low, "Let partner run "+Constants.suits[p.longest_suit_NT]);
                                }
                            }
							if (p.cards[i] == true)
							{
								highest = i;
							}
							// On defence the scan stops at the first unplayed card; on the
							// declaring side partner's cards do not stop it. So highest is set
							// only when this hand holds the top unplayed card.
							if (!cardsgone[i] && (!p.opposite.isDummy && !p.isDummy || !p.opposite.cards[i] ))
								break;
                        }
						if (highest >= 0)
						{
							return new Card(highest, "Run "+Constants.suits[p.longest_suit_NT]);
						}
                    }
                }
				// The percent chance for cashing differs between suit contracts and NT.
				if (game.trumps < 4 && rng.Next(100) < ai.cash_winners || game.trumps == 4 && rng.Next(100) < ai.cash_winners_NT)
				{
					// Do we have a winner in a safe suit?
					for (int suit = 0; suit <4; suit++)
					{
						if (suit != game.trumps && p.lengths[suit] != 0 && cards_opponents_in_suit_L(suit) >= 2 && (!p.PlayerHasNone(p.left, suit) || p.PlayerHasNone(p.left, game.trumps)) && (!p.PlayerHasNone(p.right, suit) || p.PlayerHasNone(p.right, game.trumps) ))
						{
							if (p.i_have_winner(suit))
							{
								// getPlay may replace the top card with a low one when partner
								// holds the next card down.
								return p.getPlay(new Card(p.highest_card(suit), "Cash winner"), t);
                            }
							if (p.partner_has_winner(suit))
							{
								int play = p.lowest_card(suit);
								game.DebugLog(2, formatCard(play)+" to partner");
								return new Card(play, "Play to partner's winner");
							}
                        }
                    }
                }
                        // strip opponent's trumps?
				if (p.shortest_suit != game.trumps && rng.Next(100) < ai.lead_short_suit && game.trumps <= 3 && p.lengths[game.trumps] > 0)
				{
					// play second card in shortest suit if I have it
					int first_card = -1;
					// Leads the second-highest card of the shortest suit, or its only card. Index
					// 0 cannot be used as first_card because of the > 0 test.
					for (int i = p.shortest_suit*13+12; i>=p.shortest_suit*13; i--)
					{
						if (p.cards[i])
						{
							if (first_card > 0)
							{
								game.DebugLog(2, "2nd highest in short suit "+formatCard(i));
								return new Card(i, "2nd card in short suit");
							}
							else
								first_card = i;
						}
					}
					if (first_card > 0)
						return new Card(first_card, "Last card in short suit");
				}
				
				// Lead from some suit - rate suits somehow
				System.Console.WriteLine("Looking for best suit to lead");
				int best_suit = 0, holding = 0;
				for (int i = 0; i<4; i++)
				{
					System.Console.Write(i);
					if (i != game.trumps && p.lengths[i] != 0)
					{
						// Each side suit starts at 50 and gains or loses points from length and
						// from what is known about the opponents' holdings; the highest rating
						// wins, with ties going to the lower suit.
						int rating = 50; // Starting point!
						// Favour short suits
						if (p.lengths[game.trumps] > 0)
						{
							// Short suits are favoured only when this hand has trumps to ruff with
							// later.
							switch(p.lengths[i])
							{
								case 1:
									rating += 5;
									break;
								case 2:
									rating += 2;
									break;
							}
						}
						// Favour suits that have areas where opponents have big cards
						if (p.left.voids[i])
						{
							// An opponent void in the suit is good only if that opponent is also
							// out of trumps.
							if (p.left.voids[game.trumps])
								rating += 5;
							else
								rating -= 5;
						}
						else if (CardsPlayer(p.left, i) % 13 > 9)
								rating -= 2;
						else
							rating++;
						if (p.right.voids[i])
						{
							if (p.right.voids[game.trumps])
								rating += 5;
							else
								rating -= 5;
						}
						else if (CardsPlayer(p.right, i) % 13 > 9)
								rating -= 2;
						else
							rating++;
						if (p.partner_has_winner(i))
							rating += 1;
						game.DebugLog(4, "Suit "+i+" rating: "+rating);
						if (rating > holding)
						{
							best_suit = i;
							holding = rating;
						}
					}
				}
				System.Console.WriteLine("Best suit is "+best_suit+" ("+holding+")");
				// Leads the lowest card of the best-rated suit.
				for (int i = best_suit*13; i<best_suit*13+13; i++)
				{
					if (p.cards[i])
						return new Card(i, "Low card");
				}
			}
            else if (p.lengths[t.suit] == 0)
            {
                game.DebugLog(4, "None left");
				// Let's see if I should trump it
				bool want_to_trump = true;

				string trump_reason = "Can't trump";
				// The else-if chain means only the first matching situation decides; if none
				// matches, want_to_trump stays true.
				if (game.trumps > 3 || p.lengths[game.trumps] == 0)
				{
					want_to_trump = false;
					game.DebugLog(1, trump_reason = "Not trumping: no trumps");
				}
				else if (t.played == 3 && t.winning == (p.posn+2)%4)
				{
					want_to_trump = false;
					game.DebugLog(1, trump_reason = "Not trumping: partner has won trick");
				}
				// check if league-trump scenario or inconvenience for dummy is appropriate
				else if (t.played >= 1 && p.left.isDummy
					&& (p.game.dummy.lengths[game.trumps] == 0 ||
					 p.game.dummy.lengths[t.suit] > 0))	 
				{
					 // find highest card below trick in dummy's hand
					int card_on_trick = t.cards[(t.winning-t.leader+4)%4];
					int lowest_but_not_below = card_on_trick - 1;
					// Ends on dummy's highest card at or above the winning card, or
					// card_on_trick-1 if dummy has none.
					for (int i = card_on_trick; i < (t.suit+1)*13; i++)
					{
						if (p.game.dummy.cards[i])
							lowest_but_not_below = i;
					}
					// With partner winning and dummy unable to reach the winning card, trumping is
					// not needed.
					if (t.winning == (p.posn+2)%4 && card_on_trick > lowest_but_not_below)
					{
						want_to_trump = false;
						game.DebugLog(1, trump_reason = "Not trumping: dummy is beaten");
					}
				}
				else if (t.played <= 1 && cards_opponents_in_suit_H(game.trumps) == 0)
				{
					// trump no good
					if (cards_opponents_in_suit_H(t.suit) == 0 && t.winning == (p.posn+2)%4)
					{
						game.DebugLog(1, trump_reason = "Not trumping: partner winning, none left");
						want_to_trump = false;
					}
					else if (p.isDummy || p.opposite.isDummy)
					{
						// On the declaring side, trumping goes ahead when the scan reaches the
						// card led or an unplayed card that partner does not hold.
						for (int i = t.suit*13+12; i>=t.suit*13; i--)
						{
							want_to_trump = false;
							if (t.cards[0] == i)
							{ want_to_trump = true; break; }
							if (!cardsgone[i] && !p.opposite.cards[i])
							{ want_to_trump = true; break; }
						}
						if (!want_to_trump)
							game.DebugLog(1, trump_reason = "Not trumping: partner has winner");
					}
					else
					{
						// Unseen cards outside dummy are split evenly between the two hidden
						// hands; for example 5 unseen cards with 1 in dummy give (5-1)/2 = 2.
						int parties_think_left = (cards_out_there_in_suit(t.suit, false)-p.game.dummy.lengths[t.suit])/2;
						if (parties_think_left <= 0)
							want_to_trump = true;
						else switch((p.posn-p.game.dummy.posn+4)%4)
						{
							   // test position relative to dummy
							case 1: // right
								// Offset 1 from dummy. The scan stops with true at the first card
								// dummy does not hold, and with false at an unplayed dummy card.
								for (int i = t.suit*13+12; i>=t.suit*13; i--)
								{
									want_to_trump = false;
									if (!p.game.dummy.cards[i])
									{ want_to_trump = true; break; }// we can beat him
									if (!cardsgone[i])
										break; // (2 threw high before)
								}
								if (!want_to_trump)
									game.DebugLog(1, trump_reason = "Not trumping: partner has winner over dummy R");
								break;
							case 3: // left
								// Offset 3 from dummy. Trumping is chosen when dummy holds the
								// highest card before any other unplayed card turns up. Other
								// offsets leave want_to_trump true.
								for (int i = t.suit*13+12; i>=t.suit*13; i--)
								{
									want_to_trump = false;
									if (p.game.dummy.cards[i])
									{ want_to_trump = true; break; }
									if (!cardsgone[i])
										break;
                                }
								if (!want_to_trump)
									game.DebugLog(1, trump_reason = "Not trumping: partner has winner over dummy L");
								break;
                        }
                    }
				}
				else if (t.played == 2 && t.winning == (p.posn+2)%4)
				{
					// do we have something to overtrump this if 1 behind us?
					int card_to_overtrump = -1;
					// 2 would be 1 _ahead_ of me;
					// but my left-handed opposite is behind me
					if (CardsPlayer(p.left, t.suit)>0)
					{
						// Looks above the card led for a card that is unplayed, not on the trick
						// and not held by this hand or partner. Such a card could still beat
						// partner.
						for (int i = t.cards[0]+1; i<(t.suit+1)*13; i++)
						{
							if (p.CanSeePartner && !p.opposite.cards[i] && !cardsgone[i]
								&& t.cards[1] != i && !p.cards[i])
								{
									card_to_overtrump = i;
									break;
								}
						}
					}
					// This uses the instance's own left link, not p.left.
					if (-1 == card_to_overtrump && 
					    (cards_opponents_in_suit_H(game.trumps) == 0 || CardsPlayer(left, t.suit) >= 1))
					{
						want_to_trump = false;
						game.DebugLog(1, trump_reason = "Not trumping: partner will win trick");
					}
				}
				else if (p.opposite.isDummy || p.isDummy) // two handed - need to guess partner's choice
				{
					if (t.played == 1)
					{ // don't trump if partner might be able to overtrump
						// When partner can also ruff, the shorter trump holding is kept for
						// ruffing first.
						if (p.opposite.lengths[t.suit] == 0 && p.opposite.lengths[game.trumps]>0)
						{
							if (p.opposite.lengths[game.trumps] < p.lengths[game.trumps])
							{
								want_to_trump = false; // could trump high but wait and use short trumps
								game.DebugLog(1, trump_reason = "Not trumping: use short trumps");
							}
							else if (p.left.voids[t.suit] && !p.PlayerHasNone(p.left, game.trumps))
							{
								want_to_trump = false;
								game.DebugLog(1, trump_reason = "Not trumping: let partner overtrump left");
							}
                        }
						else
						{
							// Ruffing is skipped if partner holds a card of the suit before an
							// outstanding card or the card led appears in the scan.
							for (int i = t.suit*13+12; i>=t.suit*13; i--)
							{
								if (p.opposite.cards[i])
								{
									want_to_trump = false;
									game.DebugLog(1, trump_reason = "Not trumping: partner has winner");
									break;
								}
								if (!cardsgone[i] && !p.cards[i] || t.cards[0] == i) break;
							}
                        }
                    }
                }
				// Now answer the question.
				if (want_to_trump && rng.Next(100) < ai.trump)
				{
					// Ends on the highest trump already on the trick, or stays at the lowest trump
					// when the trick holds none.
					int lowest_on_trick = game.trumps*13;
					for (int i = game.trumps*13; i < (game.trumps+1)*13; i++)
					{
						if (t.cards[0] == i)
							lowest_on_trick = i;
						else if (t.cards[1] == i)
							lowest_on_trick = i;
						else if (t.cards[2] == i)
							lowest_on_trick = i;
						else if (t.cards[3] == i)
							lowest_on_trick = i;
					}
					// Ruffs with the lowest trump that is higher than the best trump on the trick.
					for (int i = lowest_on_trick; i < (game.trumps+1)*13; i++)
					{
						if (p.cards[i])
						{
							return new Card(i, "Trump it!");
						}						
					}
					game.DebugLog(1, trump_reason = "Not trumping: trump on trick is too high");
				}
				
				// The discard is the lowest card of the longest non-trump suit.
				for (int i = p.longest_suit_NT*13; i < (p.longest_suit_NT+1)*13; i++)
				{
					if (p.cards[i])
					{
						return new Card(i, "Discard. "+trump_reason);
					}						
				}
			} 
            else
            {
				int highest_in_suit = p.highest_card(t.suit);
				int lowest_in_suit = p.lowest_card(t.suit);
				game.DebugLog(4, p.lengths[t.suit]+" left, my highest is "+formatCard(highest_in_suit));
				// Partner is winning and this hand plays last, so the lowest card is enough.
				if (t.played == 3 && t.winning == (p.posn+2)%4)
				{
					game.DebugLog(2, "Throw lowest: "+formatCard(lowest_in_suit));
					return new Card(lowest_in_suit, "Partner has won");
				}
				// Defaults
				bool beat_trick = true;
				string beat_fail_reason = "";
				if (t.suit != game.trumps) // you can't win if the trick is trumped
				{
					// Any trump on the trick means a card of the led suit cannot win.
					for (int i = game.trumps*13; i<(game.trumps+1)*13; i++)
					{
						if (t.cards[0] == i)
						{
							beat_trick = false;
							break;
						}
						else if (t.cards[1] == i)
						{
							beat_trick = false;
							break;
						}
						else if (t.cards[2] == i)
							beat_trick = false;
						else if (t.cards[3] == i)
							beat_trick = false;
					}
					if (!beat_trick)
					{
						return new Card(lowest_in_suit, "Trick has been trumped");
					}
				}
				// beat_card ends as the highest card on the trick. In second seat it can also
				// become the highest card still possibly held by the unseen hands, ignoring
				// dummy's and partner's visible cards. The ascending scan lets the last match win.
				int beat_card = t.suit*13;
				int highest_card = t.suit*13;
				for (int i = t.suit*13; i<(t.suit+1)*13; i++)
				{
					if (t.cards[0] == i) beat_card = i;
					else if (t.cards[1] == i) beat_card = i;
					else if (t.cards[2] == i) beat_card = i;
					else if (t.cards[3] == i) beat_card = i;
					else if (!cardsgone[i] && t.played < 2 && !(p.left.isDummy && !p.game.dummy.cards[i]) && !(p.right.isDummy && p.game.dummy.cards[i]) && !(p.CanSeePartner && p.opposite.cards[i]))
						if (t.played >= 1) beat_card = i; // highest out there not yet played in partnership
						// its OK to use teammate's smaller winners because they might not be out!
				}
				// In third seat with the left-hand opponent void, the lowest card at or above
				// beat_card wins outright.
				if (p.left.voids[t.suit] && t.winning != (p.posn+2)%4 && t.played==2)
				{
					game.DebugLog(2, "Playing to right of player who is out, in 3rd");
					for (int i = beat_card; i<(t.suit+1)*13; i++)
					{
						if (p.cards[i])
							return new Card(i, "Play high from 3rd");
					}
					beat_trick = false;
					beat_fail_reason = "Card on trick "+formatCard(beat_card)+" is too high";
				}
				if (beat_card > highest_in_suit)
				{
					beat_trick = false;
					beat_fail_reason = "Card on trick "+formatCard(beat_card)+" is too high";
				}
				// In second seat with partner as dummy, a lead above all of dummy's cards but
				// below this hand's top card is still contested to force out a high card.
				if (!beat_trick && t.played==1 && p.opposite.isDummy && t.cards[0] > p.opposite.highest_card(t.suit)
					&& t.cards[0] < highest_in_suit)
				{
					beat_trick = true;
					beat_fail_reason = "Attempt to force high card";
				}
				if (t.played==3)
				{
					// beat trick with lowest card possible
					if (beat_trick)
					{
						// Fourth seat wins with the cheapest card above the best card on the
						// trick.
						for (int i = beat_card; i<(t.suit+1)*13; i++)
						{
							if (p.cards[i])
							{
								return new Card(i, "Win the trick with the lowest card possible");
							}
						}
					}
				}		
				// Do I need to beat a teammate's card - 3rd seat only
				if (beat_trick && t.played == 2 && beat_card == t.cards[0])
				{
					// Check to see if there's a card that will beat us lower than our card in
					// the suit. If there is, don't!  Else play low.
					bool low_card = false; // Do I have a winner?
					// Topping partner's winning lead is worth it only if some unplayed card
					// between the lead and this hand's top could still be played by the next hand.
					for (int i = t.cards[0]+1; i<highest_in_suit; i++)
					{
						if (!cardsgone[i] && !(p.right.isDummy && p.game.dummy.cards[i]) && !(p.left.isDummy && !p.game.dummy.cards[i]))
						{
							low_card = true;
							break;
						}
					}
					beat_trick = low_card;
						if (!low_card)
							beat_fail_reason = "Partner's card is as good as ours";
				}
				// With dummy on the left, last_d is dummy's top card in the suit and next_d its
				// second; 0 marks that no such card was found.
				if ((t.played == 1 || t.played == 2) && p.left.isDummy)
				{
					// try to beat dummy - first, make space to play to left of dummy
					// and 3rd hand has to feel safe enough to play high enough
					int last_d = 0, next_d = 0;
					// Scans dummy's suit from the highest card down.
					for (int i = (t.suit+1)*13-1; i>=t.suit*13; i--)
					{
						if (p.game.dummy.cards[i])
						{
							last_d = i;
							break;
						}
					}
					for (int i = last_d-1; i>=t.suit*13; i--)
					{
						if (p.game.dummy.cards[i])
						{
							next_d = i;
							break;
						}
					}
					game.DebugLog(2, "Playing to right of dummy; between "+formatCard(last_d)+" & "+formatCard(next_d));
					// my last_d is the left dummy
					if (t.winning == (p.posn+2)%4) // i.e. left opponent is beating dummy
					{
						// Partner is winning here. If dummy's top card is below beat_card, dummy
						// cannot overtake, so this hand plays low.
						if (last_d < beat_card) // left can't beat (avoid finesse here)
						{
							beat_trick = false;
							beat_fail_reason = "Partner will beat dummy";
						}
						else if (last_d < highest_in_suit)
						{
							// look for a card in mid-dummy I can play so he can't
							// play low and beat mine
							for (int i = last_d+1; i <= highest_in_suit; i++)
							{
								if (p.cards[i])
								{
									beat_trick = true;
									highest_in_suit = i;
									break;
								}
							}
						}
						else
						{
							// Walks down dummy's cards until the lower one is below this hand's
							// top card, then plays a card that sits between the two dummy cards.
							while (next_d > highest_in_suit)
							{
								last_d = next_d;
								next_d = 0;
								for (int i = last_d-1; i>=t.suit*13; i--)
								{
									if (p.game.dummy.cards[i])
									{
										next_d = i;
										break;
									}
								}
							}
							game.DebugLog(2, "Playing to right of dummy; between "+last_d+" & "+next_d);
							if (next_d == 0)
							{
								beat_trick = false;
								beat_fail_reason = "Can't force anything";
							}
							else
								for (int i = next_d+1; i<last_d; i++)
								{
									if (p.cards[i])
									{
										highest_in_suit = i;
										break;
									}
								}
						}
					}
					else // It's dummy's bid
					{
						// If we can beat the card on the trick and 
						if (beat_card < highest_in_suit && last_d < highest_in_suit)
						{
							// Wins with the lowest card above beat_card when dummy's top card is
							// also below this hand's top card.
							for (int i = beat_card+1; i<=highest_in_suit; i++)
							{
								if (p.cards[i])
									return new Card(i, "Win it!");
							}
						}
						else 
						{
							// Neither this hand nor dummy can beat the card on the trick, so this
							// hand plays low.
							if (last_d < beat_card)
								return new Card(lowest_in_suit, "Can't beat "+formatCard(beat_card)
									+" and nor can dummy");
							// there's no space for us to go between dummy and card on trick
							// but we can play low if card on trick is high (from 2nd seat)
							else if (t.played == 1 && !p.opposite.voids[t.suit])
								return new Card(lowest_in_suit, "Play low from 2nd");
							// Else lets work it out
							else
							{
								// The same walk down dummy's cards as for the partner-winning
								// case, but the card between them is returned at once.
								while (next_d > highest_in_suit)
								{
									last_d = next_d;
									next_d = 0;
									for (int i = last_d-1; i>=t.suit*13; i--)
									{
										if (p.game.dummy.cards[i])
										{
											next_d = i;
											break;
										}
									}
								}
								game.DebugLog(2, "Playing to right of dummy; between "+last_d+" & "+next_d);
								if (next_d == 0)
								{
									beat_trick = false;
								}
								else
									for (int i = next_d+1; i<last_d; i++)
									{
										if (p.cards[i])
										{
											return new Card(i, "Try to force out high card");
										}
									}
							}
						}
					}
				}
				// Do I want to win this trick? Going for ruffs?
				// I shouldn't cash winners left right and centre, but I should for long suits
				else if (beat_trick && t.played <= 2 && p.right.isDummy)
				{
					// Is the suit high enough to bother with (if it's being cashed)
					for (int i = highest_in_suit; i>=t.suit*13; i--)
					{
						// With dummy on the right, highest_in_suit moves down through this hand's
						// cards until a trick card or an outstanding card breaks the run, so the
						// cheapest card of equal value is played.
						if (t.cards[t.played-1] == i || !p.game.dummy.cards[i] && !p.cards[i] &&
							!cardsgone[i]) break;
						if (p.cards[i])
							highest_in_suit = i;
					}
					// In second seat, more than two unplayed cards outside dummy (this hand's own
					// included) means this hand does not try to win.
					if (t.played == 1)
					{
						int outstanding = 0;
						for (int i = t.suit*13+12; i>=t.suit*13; i--)
							if (!cardsgone[i] && !game.dummy.cards[i]) outstanding++;
						if (outstanding > 2)
						{
							beat_trick = false;
							game.DebugLog(3, "Partner probably has winner in suit");
						}
					}
				}
				else if (rng.Next(100) <= ai.finesse)
				{
					// Can we finesse this?
					// If dummy is our partner's
					if (p.isDummy || p.opposite.isDummy)
					{
						// Only third or fourth seat on the declaring side is considered, and not
						// when one trick short of the target.
						if (t.played > 1)
						{
							// It might be worthwhile.
							// Don't do this if we can cash winners!!!
							if (cards_opponents_in_suit_H(t.suit) > 2 || cards_opponents_in_suit_L(game.trumps) <= 1)
							{
								if (beat_trick && !p.right.voids[t.suit] && tricks_won != my_tricks-1)
								{
									// The scan counts partnership cards above the first
									// outstanding card (cards_below) and outstanding cards
									// (top_card_at_seat3). It stops at a trick card or at this
									// hand's next lower card.
									int top_card_at_seat3 = 0;
									int low_card = -1;
									int cards_below = 0; // If we will win a lot of tricks by finessing
									for (int i = highest_in_suit-1; i>=t.suit*13; i--)
									{
										if (p.cards[i] || p.opposite.cards[i])
										{
											if (top_card_at_seat3 == 0) // My winner
												cards_below++;
										}
										else if (!cardsgone[i])
										{
											top_card_at_seat3++;
										}
										// A trick card ends the scan: the trick is left to partner
										// when partner is winning with at most one outstanding
										// card above it; otherwise 99 blocks the finesse.
										if (t.cards[0] == i || t.cards[1] == i || t.cards[2] == i || t.cards[3] == i)
										{
											if (t.winning == (p.posn+2)%4 && top_card_at_seat3 <= 1)
											{
												// card belongs to teammate
												beat_trick = false;
												beat_fail_reason = "Finessing partner's "+formatCard(t.cards[(t.played+2)%4])+" under "+formatCard(highest_in_suit);
												break;
											}
											else // it's a dead winner
											{
												top_card_at_seat3 = 99;
												game.DebugLog(3, "No finesse, card on trick is too high");
											}
											break;
										}
										// A card of this hand with nothing outstanding above it is
										// equal in value, so it replaces highest_in_suit. With
										// exactly one outstanding card above it, it becomes the
										// finesse card.
										if (p.cards[i])
										{
											if (top_card_at_seat3 == 0)
											{
												highest_in_suit = i;
												continue;
											}
											else if (top_card_at_seat3 == 1)
											{
												low_card = i;
											}
											else game.DebugLog(3, "No finesse, "+top_card_at_seat3+" cards between "+formatCard(highest_in_suit)+" and "+formatCard(i));
											break; // either a winner or a suit for a ruff
										}
										if (p.opposite.cards[i] && t.played == 1) // partner's bid
										{
											if (top_card_at_seat3 == 0)
												highest_in_suit = lowest_in_suit;
											else
											{
												beat_fail_reason = "Playing low to partner's "+formatCard(i);
                                                beat_trick = false;
												break;
											}
										}
                                    }
								    // Enough top cards to cash every trick means the top card is
								    // played with no finesse.
								    if (cards_below >= top_card_at_seat3)
								    {
                                        // We can cash all winners, don't finesse
									    game.DebugLog(3, "No finesse, we have enough winners");
									    top_card_at_seat3 = 99;
									    beat_trick = true;
								    }
								    else if (top_card_at_seat3 == 1 && !p.left.suits_shown[t.suit] && !p.right.voids[t.suit] && low_card > 0)
								    {
									    // Finesse! (but don't finesse if I know he has a void!!
									    game.DebugLog(2, "Finessing "+formatCard(low_card)+" under "+formatCard(highest_in_suit));
									    // The finesse plays the lower card, hoping the one
									    // outstanding card above it is placed before this hand.
									    highest_in_suit = low_card;
								    }
								}
							}
						}
					}
				}
				// That's it - we've tried to win - now, should we?
				if (beat_trick)
				{
					// As declarer, with dummy out, are we playing too high?
					// Should we try to beat dummy?
					if (p.isDummy || p.opposite.isDummy)
					{
						// Same partner-winner check as getPlay: in second seat, this hand plays
						// low when partner holds the top outstanding card.
						if (t.played == 1)
						{
							for (int i = t.suit*13+12; i>=t.suit*13; i--)
							{
								if (!p.cards[i] && !p.cardsgone[i])
								{
									if (t.cards[0] == i) break;
									if (p.opposite.cards[i])
									{ 
										beat_fail_reason = "Playing low to partner's "+formatCard(i);
										beat_trick = false;
										break;
									}
									if (!cardsgone[i]) break;
								}
							}
						}
					}
				}
				// highest_in_suit may have been lowered by the steps above, so it is not always
				// this hand's top card.
				if (beat_trick)
				{
                    // play higheset_in_suit
					game.DebugLog(3, "Highest card "+formatCard(highest_in_suit));
					return new Card(highest_in_suit, "");
				}
				// else play lowest
				game.DebugLog(3, "Lowest card "+formatCard(lowest_in_suit));
				return new Card(lowest_in_suit, beat_fail_reason);
			}
			// Null case - should never happen I think
			game.DebugLog(1, "Warning: fallthrough activated (from position "+p.posn+")");
			// Reached when no branch returned a card; falls back to the first held card.
			for (int i = 0; i<52; i++)
				if (p.cards[i])
					return new Card(i, "No logic ran!");
			game.DebugLog(0, "No card played!! (from position "+p.posn+")");
			// -4 is returned only when p holds no cards at all.
			return new Card(-4, "WTF!?");
		}
		/// <summary>
		/// Returns the first of this, left, right and opposite that is not one of the three
		/// arguments, or null when all four are excluded.
		/// </summary>
		public BridgePlayer OtherPlayer(BridgePlayer p1, BridgePlayer p2, BridgePlayer p3)
		{
			if (this != p1 && this != p2 && this != p3)
				return this;
			if (left != p1 && left != p2 && left != p3)
				return left;
			if (right != p1 && right != p2 && right != p3)
				return right;
			if (opposite != p1 && opposite != p2 && opposite != p3)
				return opposite;
			return null;
		}
		
			

		/// <summary>
		/// Draws the hand suit by suit, one 15-pixel row per suit with labels 12 pixels apart. When
		/// active, it records a clickable region and draws an underline for each card that may be
		/// played. Any card counts when no suit is led or the hand is void in the led suit.
		/// </summary>
		internal void PaintHand(Graphics g, int x, int y, bool active, int suit)
		{
			Font f = new Font("Arial", 9f);
			// Regions from the previous paint are cleared, so clicks only match cards drawn this
			// time.
			for (int k = 0; k<13; k++)
				regions[k] = null;
			int count = 0;
			for (int i = 0; i<4; i++)
			{
				SolidBrush brush = new SolidBrush(Constants.suitcols[i]);
				g.DrawImage(Constants.suitimagessmall[i], x, y+i*15);
				int column = 0;
				for (int j = 0; j<13; j++)
					if (cards[j+i*13])
					{
						float width = g.MeasureString(Constants.cardnames[j], f).Width;
						g.DrawString(Constants.cardnames[j], f, brush, x+15+column*12-width/2, y+i*15);
						// suit == -1 is tested first, so lengths is never indexed with -1.
						if (active)
							if (suit == -1 || suit == i || lengths[suit]==0)
						{
							// count cannot pass 13, because a hand never holds more than 13 cards.
							regions[count++] = new ActiveRegion(x+15+column*12-width/2, y+i*15, width, 10, j+i*13);
							g.DrawLine(Pens.Aqua, x+15+column*12-width/2, y+13+i*15, x+15+column*12+width/2, y+13+i*15);
						}
						column++;
					}
				// Brushes and fonts created here are disposed; Pens.Aqua and Brushes.DarkBlue are
				// shared system objects and are left alone.
				brush.Dispose();
			}
			g.DrawString(this.ToString(), f, Brushes.DarkBlue, x, y-15);
			f.Dispose();
		}
		/// <summary>
		/// Player name followed by the seat label in brackets.
		/// </summary>
		public override string ToString()
		{
			return game.GetPlayerName(posn) + " ("+Constants.seats[posn]+")";
		}
	}
}
