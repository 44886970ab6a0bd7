/*
 * Gathers integer thresholds and weights as public fields with default values, and keeps one
 * shared instance of them in the static field ai.
 */
namespace TelvoNo.GameClient.GameTypes.Bridge {
public class BridgeAI {
	public int overbid = 10;
	public int points_to_bid = 12;
	public int suit_pts_plus_len = 9;
	public int points_to_bid_2 = 16;
	public int points_to_bid_3 = 22;
	public int points_2C = 999;
	public int suitlen_2 = 6;
	public int points_to_bid_2_long_suit = 12;
 	public int suitlen_3 = 8;
 	public int points_to_bid_3_long_suit = 10;
	public int points_responder = 4;
	public int responder_pts_plus_len = 6;
	public int responder_newsuit_pts_plus_len = 8;
	public int responder_newsuit_minlen = 4;
	public int jump_bid = 6;
	public int points_per_level = 3;
	public int pair_points = 18;
	public int pair_points_per_level = 3;
	public int NT_maxsuitlen = 4;
	public int extra_points_NT = 2;
	public int extra_points_over_game = 4;

	public int NT = 60;
	public int cash_winners = 65;
	public int cash_winners_NT = 98;
	public int trump = 100;
	public int run_trumps = 95;
	public int run_other = 90;
	public int finesse = 100;
	public int lead_short_suit = 60;
	public int forget = 0;
	public int misremember = 0;

	/// <summary>
	/// Created once when the class is first used; since BridgeAI is a class, a change to any field
	/// of ai is seen by every reader of BridgeAI.ai.
	/// </summary>
	public static BridgeAI ai = new BridgeAI();
}
}
