using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TelvoNo.Net;

namespace TelvoNo.Tests
{
	/// <summary>
	/// A raw lobby connection made with the project's own ClientInfo; it keeps what arrives so a test can wait for a code.
	/// </summary>
	class TestClient
	{
		public ClientInfo Connection;
		public int ID;
		public bool Closed;
		private ArrayList received = new ArrayList();

		public TestClient(int port)
		{
			Connection = new ClientInfo("127.0.0.1", port);
			Connection.OnReadMessage += new ConnectionReadMessage(Read);
			Connection.OnClose += new ConnectionClosed(Close);
			Connection.BeginReceive();
		}

		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// Connects and signs in; the member ID is kept.
		/// </summary>
		public static TestClient SignIn(int port, string name)
		{
			TestClient c = new TestClient(port);
			c.Wait(0x72726000);
			c.Send(0x72720000, name, "pw");
			ByteBuilder b = c.Wait(0x72729002);
			int pos = 0;
			c.ID = Int(b, ref pos);
			return c;
		}

		private void Read(ClientInfo ci, uint code, byte[] bytes, int len)
		{
			lock (received)
			{
				received.Add(new object[] { code, new ByteBuilder(bytes, len) });
				Monitor.PulseAll(received);
			}
		}

		private void Close(ClientInfo ci)
		{
			lock (received)
			{
				Closed = true;
				Monitor.PulseAll(received);
			}
		}

		/// <summary>
		/// Takes the first message with this code, waiting up to five seconds.
		/// </summary>
		public ByteBuilder Wait(uint code)
		{
			return Wait(code, 5);
		}

		private ByteBuilder Wait(uint code, double seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			lock (received)
			{
				while (true)
				{
					foreach (object[] m in received)
						if ((uint)m[0] == code)
						{
							received.Remove(m);
							return (ByteBuilder)m[1];
						}
					if (DateTime.Now > end)
						throw new Exception("No message " + code.ToString("X8"));
					Monitor.Wait(received, 100);
				}
			}
		}

		/// <summary>
		/// The first string of the next message with this code.
		/// </summary>
		public string WaitText(uint code)
		{
			int pos = 0;
			return Str(Wait(code), ref pos);
		}

		/// <summary>
		/// True if a message with this code arrives within half a second.
		/// </summary>
		public bool Gets(uint code)
		{
			try
			{
				Wait(code, 0.5);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool WaitClosed()
		{
			lock (received)
			{
				if (!Closed)
					Monitor.Wait(received, 5000);
				return Closed;
			}
		}

		/// <summary>
		/// Sends each value as a parameter: int as type 1, uint as 2, string as 3, bytes as 4.
		/// </summary>
		public void Send(uint code, params object[] values)
		{
			Connection.SendMessage(code, Build(values));
		}

		public static byte[] Build(params object[] values)
		{
			ByteBuilder bb = new ByteBuilder();
			foreach (object v in values)
			{
				if (v is int)
					bb.AddParameter(ClientInfo.IntToBytes((int)v), 1);
				else if (v is uint)
					bb.AddParameter(ClientInfo.UintToBytes((uint)v), 2);
				else if (v is string)
					bb.AddParameter(Encoding.UTF8.GetBytes((string)v), 3);
				else
					bb.AddParameter((byte[])v, 4);
			}
			return bb.Read(0, bb.Length);
		}

		public static int Int(ByteBuilder b, ref int pos)
		{
			return ClientInfo.GetInt(b.GetParameter(ref pos).content, 0, 4);
		}

		public static string Str(ByteBuilder b, ref int pos)
		{
			return Encoding.UTF8.GetString(b.GetParameter(ref pos).content);
		}
	}
}
