using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TelvoNo.Components;
using TelvoNo.GameClient;
using TelvoNo.Net.Games;
using Xunit;

namespace TelvoNo.Tests
{
	/// <summary>
	/// The client program: its game types and the games it makes from them.
	/// </summary>
	public class ClientTests
	{
		/// <summary>
		/// A GameTypes folder with Bridge and a junk file in it.
		/// </summary>
		static string GameTypesFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "gametypes-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameTypes/Bridge_1_0_1.dll"), Path.Combine(folder, "Bridge_1_0_1.dll"));
			File.WriteAllText(Path.Combine(folder, "junk.dll"), "not an assembly");
			return folder;
		}

		[Fact]
		public void GameTypesLoadFromAFolderAndABadFileIsReportedInRed()
		{
			ArrayList types = new ArrayList();
			LineEditor log = null;
			string folder = GameTypesFolder();
			UiThread.Do(delegate
			{
				log = new LineEditor();
				GameTypeInfo.LoadGameTypes(types, log, folder);
			});

			Assert.Single(types);
			Assert.Equal("Bridge v1.0.1", ((GameTypeInfo)types[0]).ShortString);
			Assert.Single(log.Lines);
			Line line = (Line)log.Lines[0];
			Assert.Equal(Color.Red, line.Color);
			Assert.Contains("junk.dll", line.Text);
		}

		[Fact]
		public void AGameIsMadeFromItsLoadedTypeWhenThisMemberPlaysInIt()
		{
			int port = TestClient.FreePort();
			new ServerLobby(port);
			string folder = GameTypesFolder();
			MainForm alice = null, bob = null;
			UiThread.Do(delegate
			{
				alice = new MainForm(folder);
				bob = new MainForm(folder);
				alice.Lobby.Connect("127.0.0.1", port, "alice", "");
				bob.Lobby.Connect("127.0.0.1", port, "bob", "");
			});
			UiThread.Until(delegate { return alice.Lobby.Me != null && bob.Lobby.Me != null; });

			UiThread.Do(delegate { alice.Lobby.CreateGame(16, "http://www.gamehost.example/GameType/Bridge", "1.0.1", "table", ""); });
			UiThread.Until(delegate { return alice.Lobby.GameObjects.Count == 1 && bob.Lobby.games.Count == 1; });
			int id = 0;
			UiThread.Do(delegate
			{
				foreach (int k in bob.Lobby.games.Keys)
					id = k;
				bob.Lobby.JoinGame(id, "");
			});
			UiThread.Until(delegate { return bob.Lobby.GameObjects.Count == 1; });

			IGame mine = (IGame)alice.Lobby.GameObjects[id], theirs = (IGame)bob.Lobby.GameObjects[id];
			Assert.Equal("TelvoNo.GameClient.GameTypes.Bridge.BridgeGame", theirs.GetType().FullName);
			UiThread.Until(delegate { return mine.SetupForm.Visible && theirs.SetupForm.Visible; });

			UiThread.Do(delegate { bob.Lobby.LeaveGame(id); });
			UiThread.Until(delegate { return !theirs.SetupForm.Visible && bob.Lobby.GameObjects.Count == 0; });
			UiThread.Do(delegate
			{
				mine.SetupForm.Hide();
				alice.Close();
				bob.Close();
			});
		}
	}
}
