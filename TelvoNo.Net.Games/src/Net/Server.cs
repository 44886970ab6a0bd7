namespace TelvoNo.Net
{
	using System;
	using System.Collections;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	public delegate bool ClientEvent(Server server, ClientInfo ci);

	/// <summary>
	/// Listens for connections on a port from the moment it is made.  Connection ids start at 1.  The messages of all its connections are handed on one at a time.
	/// </summary>
	public class Server
	{
		private TcpListener listener;
		private Hashtable clients = new Hashtable();
		private int nextID = 1;

		/// <summary>
		/// Raised once a new connection is ready to talk; returning false closes it.
		/// </summary>
		public event ClientEvent ClientReady;

		/// <summary>
		/// The encryption each new connection gets.
		/// </summary>
		public EncryptionType DefaultEncryptionType = EncryptionType.None;

		public Server(int port)
		{
			listener = new TcpListener(IPAddress.Any, port);
			listener.Start();
			Thread t = new Thread(new ThreadStart(AcceptLoop));
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// The connection with this id, or null when it is gone.
		/// </summary>
		public ClientInfo this[int id]
		{
			get
			{
				lock (clients)
					return (ClientInfo)clients[id];
			}
		}

		private void AcceptLoop()
		{
			while (true)
			{
				Socket socket = listener.AcceptSocket();
				ClientInfo ci;
				lock (clients)
				{
					ci = new ClientInfo(socket, nextID++, this);
					clients[ci.ID] = ci;
				}
				if (DefaultEncryptionType == EncryptionType.ServerKey)
					ci.SendKey();

				bool ready;
				lock (this)
					ready = ClientReady == null || ClientReady(this, ci);
				ci.BeginReceive();
				if (!ready)
					ci.Close();
			}
		}

		internal void Remove(ClientInfo ci)
		{
			lock (clients)
				clients.Remove(ci.ID);
		}

		/// <summary>
		/// Sends a message to every connection.
		/// </summary>
		public void BroadcastMessage(uint code, byte[] bytes, byte paramType)
		{
			ArrayList all;
			lock (clients)
				all = new ArrayList(clients.Values);
			foreach (ClientInfo ci in all)
				ci.SendMessage(code, bytes, paramType);
		}
	}
}
