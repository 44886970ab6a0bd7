/*
 * Two plain value pairs, Bid and Card, each holding an integer value and a text message that its
 * constructor sets together.
 */
namespace TelvoNo.GameClient.GameTypes.Bridge {
using TelvoNo.Net.Games;

public struct Bid {
	public int Value;
	public string Message;

	public Bid(int value, string message) {
		this.Value = value;
		this.Message = message;
	}
}

public struct Card {
	public int Value;
	public string Message;

	public Card(int value, string message) {
		Value = value;
		Message = message;
	}
}
}
