using System;
using System.Reflection;
using System.Security.Policy;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using TelvoNo.Net.Games;

namespace TelvoNo.GameClient
{
	public class GameLoadException : Exception
	{
		public GameLoadException(string msg) : base(msg) {}
	}

	public class PluginLoadException : Exception
	{
		public PluginLoadException(string msg) : base(msg) {}
	}

	public class PluginInfo
	{
		public AppDomain    domain;
		public GameTypeInfo GameType;
	}

	public class PluginLoader : MarshalByRefObject
	{
		public PluginLoader() {
			// A very long lease keeps the proxy held by the calling domain from expiring while it
			// is still in use.
			LifetimeServices.LeaseTime = new System.TimeSpan(1000, 0, 0, 0);
		}

		Assembly a;

		public void SetAssembly(string filename) {
			// LoadFrom runs inside the plugin domain, because this object lives there.
			a = Assembly.LoadFrom(filename);
			if (null == a) throw new PluginLoadException("Assembly "+filename+" not found or not valid");
		}

		/// <summary>
		/// Returns the first type in module order that implements the interface, or null if none
		/// does.
		/// </summary>
		public Type GetFirstType(Assembly a, Type type) {
			foreach (System.Reflection.Module m in a.GetLoadedModules())
				foreach (Type t in m.GetTypes())
				foreach (Type i in t.GetInterfaces())
				if (i==type) return t;
			return null;
		}			

		public IGameType GetClientsideInfo() {
			Type type = GetFirstType(a, typeof(IGameType));
			if (type == null) return null;

			// Null when the assembly has no implementing type; GameTypeInfo.AddType then fails on
			// gto.URL and logs it.
			return (IGameType) a.CreateInstance(type.FullName);
		}

		//
		// Make() will create a new AppDomain and appropriate PluginLoader object
		// 
		public static PluginLoader Make(PluginInfo pi)
		{
			// The base directory matches the current domain, so this assembly resolves in the new
			// domain.
			AppDomainSetup domaininfo = new AppDomainSetup();          
			domaininfo.ApplicationName = "Plugins";
			domaininfo.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;

			// CreateDomain() is passed null as the evidence, so the new
			// domain gets the same security evidence as the current one.
			pi.domain = AppDomain.CreateDomain("plugin", null, domaininfo);
			// The handler only writes to the console.
			pi.domain.DomainUnload += new EventHandler(DomainUnload);

			// Create the loader inside the new AppDomain and get a proxy to it.
			PluginLoader executor = (PluginLoader)
				pi.domain.CreateInstanceAndUnwrap
				(
				Assembly.GetExecutingAssembly().FullName,
				"TelvoNo.GameClient.PluginLoader"
				);
			return executor;
		}

		public static void DomainUnload(object sender, EventArgs ea)
		{
			Console.WriteLine("Plugin domain "+sender+" unloaded!"); 
		}
	}
}
