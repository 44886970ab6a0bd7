/*
 * Holds the fixed texts the lobby sends, as const strings. Texts with {n} slots are format
 * strings, so each call must pass as many arguments as the highest slot needs. The rest have no
 * slots and can be sent as they are.
 */
namespace TelvoNo.Net.Games
{
	/// <summary>
	/// Texts the lobby sends; {n} marks what String.Format fills in.
	/// </summary>
	public class Strings
	{
		public const string Version = "TelvoNo lobby 1.0";
		public const string InitialChallenge = "Please sign in with your name and password.";
		public const string BadLoginChallenge = "Your name or password was not accepted.";
		public const string AlreadyLoggedIn = "{0} signed in from another connection.";
		/// <summary>
		/// {0:X8} prints the message code as eight upper-case hex digits; for example 0x7272E005
		/// gives 7272E005.
		/// </summary>
		public const string InvalidFormat = "Message {0:X8} has an invalid format.";
		public const string MustSignIn = "You must sign in first.";
		public const string AlreadyJoined = "You have already joined this game.";
		public const string UnknownGame = "There is no game {0}.";
		/// <summary>
		/// Takes three arguments; with fewer, String.Format throws a FormatException.
		/// </summary>
		public const string NoRight = "You have no right to {0} {1} {2}.";
		/// <summary>
		/// Plain words with no slots, unlike the texts above them.
		/// </summary>
		public const string Modify = "modify";
		public const string Game = "game";
		public const string Access = "access";
		public const string Close = "close";
		public const string BroadcastTo = "broadcast to";
		public const string AdminOnly = "Only administrators may do that.";
		public const string NoCustomBroadcasts = "Custom broadcasts are not allowed.";
		public const string UnknownCommand = "Unknown command {0}.";
		public const string UnknownMember = "There is no member {0}.";
		/// <summary>
		/// Mixes a hex code in {0} with two free slots {1} and {2}.
		/// </summary>
		public const string InvalidParameter = "Message {0:X8}: invalid {1} {2}.";
		public const string NoData = "There is no data for {0} {1}.";
		public const string GameType = "game type";
		public const string Parameter = "parameter";
		public const string GameFull = "The game is full.";
		public const string GameClosed = "The game is closed.";
		public const string GameLocked = "The game is locked and the password is wrong.";
		public const string LeaveGame = "You left {0}.";
		public const string AlreadyInProgress = "The {0} {1} is already in progress.";
	}
}
