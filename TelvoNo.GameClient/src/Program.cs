using System;
using System.Threading;
using System.Windows.Forms;

namespace TelvoNo.GameClient
{
	/// <summary>
	/// Starts the client: TelvoNo.GameClient.exe [host] [port] [name] [password].
	/// </summary>
	public class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			string host = args.Length > 0 ? args[0] : "localhost";
			int port = args.Length > 1 ? int.Parse(args[1]) : 4141;
			string name = args.Length > 2 ? args[2] : Environment.UserName;
			string password = args.Length > 3 ? args[3] : "";

			// The lobby hands its messages to this thread's context.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			MainForm form = new MainForm(AppDomain.CurrentDomain.BaseDirectory + "GameTypes");
			form.Lobby.Connect(host, port, name, password);
			Application.Run(form);
		}
	}
}
