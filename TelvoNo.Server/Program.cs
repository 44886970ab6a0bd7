namespace TelvoNo.Server
{
	using System.Threading;
	using TelvoNo.Net.Games;

	/// <summary>
	/// Runs a ServerLobby on the port given (default 4141); the lobby logs to the console until it is stopped.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 4141;
			ServerLobby lobby = new ServerLobby(port);
			lobby.DoLog("Lobby listening on port " + port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
