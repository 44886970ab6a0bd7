/*
 * One trick of play: cards is indexed by order of play from the leader, while leader and winning
 * are seats 0 to 3.
 */
namespace TelvoNo.GameClient.GameTypes.Bridge
{
	public class Trick
	{
		public int played, leader, suit, winning;
		public int[] cards;

		public Trick(int leader)
		{
			this.leader = leader;
			this.suit = -1; this.winning = leader; this.played = 0;
			cards = new int[4];
			for (int i = 0; i < 4; i++)
				cards[i] = -1;
		}

		public int WinningCard { get { return cards[(winning - leader + 4) % 4]; } }
	}
}
