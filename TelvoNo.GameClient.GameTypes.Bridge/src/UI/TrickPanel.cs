namespace TelvoNo.GameClient.GameTypes.Bridge.UI
{
	using System.Windows.Forms;

	public partial class TrickPanel : Panel
	{
		/// <summary>
		/// Credits the finished trick to the winner's side and opens the next one, led by the winner; after the 13th the closing button appears.
		/// </summary>
		internal void BumpTrick()
		{
			Trick done = Tricks[currentTrick];
			game.TricksWon[done.winning % 2]++;
			currentTrick++;
			if (currentTrick < 13)
				Tricks[currentTrick] = new Trick(done.winning);
			else
				Finish((int) GameState.Debrief, "Click here to continue");
			UpdateText();
			Invalidate();
		}
	}
}
