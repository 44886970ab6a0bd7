/*
 * Command codes sent as the first parameter of lobby messages; the panels use Bid, RequestBid,
 * RequestCard and PlayCard.
 */
namespace TelvoNo.GameClient.GameTypes.Bridge
{
	struct BridgeCommands
	{
		public const uint StandUp      = 0x72730000;
		public const uint SitDown      = 0x72730001;
		public const uint RequestBid   = 0x72730002;
		public const uint Bid          = 0x72730003;
		public const uint RequestCard  = 0x72730004;
		public const uint PlayCard     = 0x72730005;
	}
}
