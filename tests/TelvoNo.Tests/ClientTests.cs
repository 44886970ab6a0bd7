/*
 * Drives the client program on the shared UI thread against a real ServerLobby. One test loads
 * game types from a temporary folder that holds the Bridge assembly and a junk file. The other
 * signs two MainForm clients in, creates Bridge games, and checks that joining from the games list
 * builds a game object of the loaded type. Every touch of a form or lobby goes through
 * UiThread.Do, and UiThread.Until polls for state that arrives over the network.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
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
			// Each call gets its own folder named with a fresh GUID, so repeated calls do not
			// collide over the copied files.
			string folder = Path.Combine(Path.GetTempPath(), "gametypes-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameTypes/Bridge_1_0_1.dll"), Path.Combine(folder, "Bridge_1_0_1.dll"));
			// The junk file has a .dll name but text content, so loading it fails and gives the
			// single red log line that the first test expects.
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

			// Only Bridge becomes a type; the junk file adds a line to the log, not an entry to
			// the list.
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

			string bridge = "http://www.gamehost.example/GameType/Bridge";
			UiThread.Do(delegate
			{
				alice.Lobby.CreateGame(16, bridge, "1.0.1", "table", "");
				alice.Lobby.CreateGame(16, bridge, "1.0.1", "other", "");
			});
			UiThread.Until(delegate { return alice.Lobby.GameObjects.Count == 2 && bob.Lobby.games.Count == 2; });
			int id = 0;
			// The games list is a private field, read by reflection so the test can select a line
			// as a user would.
			LineEditor list = (LineEditor)typeof(MainForm).GetField("games", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bob);
			UiThread.Do(delegate
			{
				foreach (GameInfo gi in bob.Lobby.games.Values)
					if (gi.Name == "other")
						id = gi.ID;
				// The line is picked by its text, not by a fixed index, since the order of lines
				// depends on when each game arrived.
				for (int i = 0; i < list.Lines.Count; i++)
					if (((Line)list.Lines[i]).Text.StartsWith("other"))
						list.SelectedIndex = i;
				alice.Lobby.CreateGame(16, bridge, "1.0.1", "third", "");
			});
			// bob joins the game he selected, though a new game has moved it in the list.
			UiThread.Until(delegate { return alice.Lobby.GameObjects.Count == 3 && bob.Lobby.games.Count == 3; });
			UiThread.Do(delegate
			{
				// The form is shown first because PerformClick raises Click only on a button that
				// can be selected, which needs a visible form.
				bob.Show();
				BridgeTests.FindButton(bob, "Join game").PerformClick();
			});
			UiThread.Until(delegate { return bob.Lobby.GameObjects.Count == 1; });
			Assert.True(bob.Lobby.GameObjects.ContainsKey(id));

			// Both sides hold a game object under the same ID, and bob's must be the Bridge type
			// loaded from the folder.
			IGame mine = (IGame)alice.Lobby.GameObjects[id], theirs = (IGame)bob.Lobby.GameObjects[id];
			Assert.Equal("TelvoNo.GameClient.GameTypes.Bridge.BridgeGame", theirs.GetType().FullName);
			UiThread.Until(delegate { return mine.SetupForm.Visible && theirs.SetupForm.Visible; });

			UiThread.Do(delegate { bob.Lobby.LeaveGame(id); });
			UiThread.Until(delegate { return !theirs.SetupForm.Visible && bob.Lobby.GameObjects.Count == 0; });
			UiThread.Do(delegate
			{
				// Setup forms are hidden before the main forms close, so no setup window stays up
				// on the UI thread that later tests reuse.
				foreach (IGame g in alice.Lobby.GameObjects.Values)
					g.SetupForm.Hide();
				alice.Close();
				bob.Close();
			});
		}
	}
}
