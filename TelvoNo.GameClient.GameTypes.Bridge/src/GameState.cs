namespace TelvoNo.GameClient.GameTypes.Bridge
{
	/// <summary>
	/// Values are sent as integers in the "state" data, so their order matters.
	/// </summary>
	public enum GameState
	{
		Setup = 0,	/** Game is stopped, waiting for cards to deal */
		Bidding,	/** Deal has been dealt, players are bidding */
		Playing,	/** Bidding is over, play is happening */
		Debrief
	}
}
