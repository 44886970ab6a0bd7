/*
 * Final auction result: a BidPanel bid code and a double state of 0, 1 or 2.
 */
namespace TelvoNo.GameClient.GameTypes.Bridge
{
	struct Contract
	{
		internal int bid;
		internal int doublestate;
	}
}
