/*
 * Finds plugin DLLs in a folder and loads each in its own AppDomain through PluginLoader, adding a
 * record of each game type found to a list. The URL setter splits a "url|version" string into URL,
 * Version and ShortName. AddType then overwrites Version with the plugin's own. Load errors are
 * shown in red and written to the console, and that file is skipped.
 */
using System;
using System.IO;
using System.Collections;
using TelvoNo.Components;
using System.Drawing;
using System.Xml.Serialization;
using TelvoNo.Net.Games;

namespace TelvoNo.GameClient
{
	public class GameTypeInfo
	{
		public string Version;
		public string ShortName;
		public string Filename;
		public IGameType Content;
		string url;

		public string URL {
			get {				
				return url;
			}
			// For example, "a/b/chess|1.2" gives url "a/b/chess", Version "1.2" and ShortName
			// "chess".
			set{
				url = value;
				if (url.IndexOf('|') >= 0) {
					string[] sa = url.Split('|');
					url = sa[0];
					Version = sa[1];
				}
				else
					Version = "0.0.0";
				ShortName = url.Substring(url.LastIndexOf('/')+1);
			}
		}
		public GameTypeInfo (string url)
		{
			this.URL = url;
			Content = null;
		}

		public string LocalFilename {
			// For example, chess v1.2 maps to GameTypes/chess_1_2.dll.
			get { return "GameTypes/" + ShortName + "_" + Version.Replace('.','_')+".dll"; }
		}

		public string ShortString {
			get { return ShortName + " v" + Version; }
		}

		public Version GetVersion() {
			return BaseGameType.GetVersion(Version);
		}

		public static IGameType LoadContent(string filename) {
			PluginInfo pi = new PluginInfo();
			PluginLoader pl = PluginLoader.Make(pi);
			IGameType gto = null;

			try {
				pl.SetAssembly(filename);
				gto = pl.GetClientsideInfo();
				return gto;
			} finally {
				// A file that gives no game type leaves nothing in its domain, so the domain goes; a game type lives on in its own.
				if (gto == null) AppDomain.Unload(pi.domain);
			}
		}

		public static void LoadGameTypes(ArrayList al, LineEditor le, string folder) {
			string[] fns;

			try {
				fns = Directory.GetFiles(folder, "*.dll");
			} catch (Exception) {return;}
			foreach (string fnm in fns) AddType(al,fnm,le);
		}

		public static GameTypeInfo AddType(ArrayList al, string fnm, LineEditor le) {
			try {
			// A DLL with no game type returns null here, so gto.URL throws and the catch reports
			// the file.
			IGameType gto = LoadContent(fnm);
			GameTypeInfo gti = new GameTypeInfo(gto.URL);
			gti.Version = gto.Version;
			gti.Content = gto;
			gti.Filename = fnm;
			al.Add(gti);
			return gti;
			} catch (Exception e) {
				le.AddLine(Color.Red, "Error loading "+fnm+": "+e.Message);
				Console.WriteLine("Error in plugin loader on "+fnm+": "+e);
				return null;
			}
		}
	}
}
