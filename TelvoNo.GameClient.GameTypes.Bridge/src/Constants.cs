/*
 * Lookup tables indexed by suit (0 clubs to 3 spades, 4 no trumps), by rank (0 for the two up to
 * 12 for the ace) and by seat (0 N to 3 W), plus suit images loaded once from embedded resources.
 */
namespace TelvoNo.GameClient.GameTypes.Bridge {
using System.Drawing;
using System.Reflection;
using System.Resources;

public struct Constants {
	public static string[] suits = new string[5] {"Clubs", "Diamonds", "Hearts", "Spades", "No trumps"};
	public static string[] suits_short = new string[5] {"C", "D", "H", "S", "NT"};
	public static string[] suits_internal = new string[5] {"club", "diamond", "heart", "spade", "nt"};
	public static string[] cardnames = new string[13] {"2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A"};
	/// <summary>
	/// Contract level that makes game, by suit index: 5 for clubs and diamonds, 4 for hearts and
	/// spades, 3 for no trumps.
	/// </summary>
	public static int[] game_bid = new int[5] {5, 5, 4, 4, 3};
	public static string[] seats = new string[4] {"N", "E", "S", "W"};
	public static Color[] suitcols = new Color[4] {Color.Black, Color.Red, Color.Red, Color.Black};

	public static ResourceManager resources;
	public static Image[] suitimages, suitimagessmall;

	static Constants() {
		int i;
		suitimages = new Image[4];
		suitimagessmall = new Image[4];
		// Only the four real suits get images; a small image's resource name adds an s, so clubs
		// loads "club" and "clubs".
		resources = new ResourceManager("Misc", Assembly.GetExecutingAssembly());
		for (i=0; i<4; i++) {
			suitimages[i] = (Image)resources.GetObject(suits_internal[i]);
			suitimagessmall[i] = (Image)resources.GetObject(suits_internal[i] + "s");
		}
	}
}
}
