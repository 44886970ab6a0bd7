namespace TelvoNo.Net
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	public delegate void ConnectionReadMessage(ClientInfo ci, uint code, byte[] bytes, int len);
	public delegate void ConnectionClosed(ClientInfo ci);

	/// <summary>
	/// How messages are framed on a connection: CodeAndLength is a 4-byte code, a 4-byte length and the payload.
	/// </summary>
	public enum MessageType
	{
		CodeAndLength
	}

	/// <summary>
	/// ServerKey: the server makes a key for each connection and hands it over as the connection opens; every payload after that is encrypted with it.
	/// </summary>
	public enum EncryptionType
	{
		None,
		ServerKey
	}

	/// <summary>
	/// One connection, on the server or on the client side.  Whole messages are read on the connection's own thread and handed to OnReadMessage one at a time.
	/// </summary>
	public class ClientInfo
	{
		/// <summary>
		/// Code of the frame that carries the ServerKey; the lobby's own codes never use it.
		/// </summary>
		private const uint KEY_CODE = 0;

		private Socket socket;
		private NetworkStream stream;
		private int id;
		private Server server;
		private object dispatchLock;
		private object sendLock = new object();
		private byte[] key;
		private bool closed;

		public event ConnectionReadMessage OnReadMessage;
		public event ConnectionClosed OnClose;
		public MessageType MessageType = MessageType.CodeAndLength;

		/// <summary>
		/// Connects to a server.  Encryption follows what the server hands over; call BeginReceive once the handlers are set.
		/// </summary>
		public ClientInfo(string host, int port) : this(new TcpClient(host, port).Client, 0, null)
		{
		}

		internal ClientInfo(Socket socket, int id, Server server)
		{
			this.socket = socket;
			this.stream = new NetworkStream(socket, true);
			this.id = id;
			this.server = server;
			this.dispatchLock = server != null ? (object)server : this;
		}

		public int ID { get { return id; } }
		public Socket Socket { get { return socket; } }

		/// <summary>
		/// Makes this connection's key and hands it to the other side; the payloads that follow are encrypted.
		/// </summary>
		internal void SendKey()
		{
			byte[] newkey = new byte[32];
			RandomNumberGenerator.Create().GetBytes(newkey);
			SendMessage(KEY_CODE, newkey);
			key = newkey;
		}

		/// <summary>
		/// Starts the thread that reads messages.
		/// </summary>
		public void BeginReceive()
		{
			Thread t = new Thread(new ThreadStart(ReadLoop));
			t.IsBackground = true;
			t.Start();
		}

		private bool ReadFully(byte[] bytes)
		{
			int got = 0;
			while (got < bytes.Length)
			{
				int n = stream.Read(bytes, got, bytes.Length - got);
				if (n <= 0)
					return false;
				got += n;
			}
			return true;
		}

		private void ReadLoop()
		{
			try
			{
				byte[] head = new byte[8];
				while (ReadFully(head))
				{
					uint code = (uint)GetInt(head, 0, 4);
					byte[] bytes = new byte[GetInt(head, 4, 4)];
					if (!ReadFully(bytes))
						break;

					if (key != null)
						bytes = Crypt(bytes, false);
					else if (code == KEY_CODE && server == null)
					{
						key = bytes;
						continue;
					}

					lock (dispatchLock)
					{
						if (OnReadMessage != null)
							OnReadMessage(this, code, bytes, bytes.Length);
					}
				}
			}
			catch (Exception e)
			{
				if (!closed)
					Console.WriteLine("Connection " + id + " failed: " + e.Message);
			}

			Close();
			lock (dispatchLock)
			{
				if (server != null)
					server.Remove(this);
				if (OnClose != null)
					OnClose(this);
			}
		}

		/// <summary>
		/// AES with a fresh IV in front of each encrypted payload.
		/// </summary>
		private byte[] Crypt(byte[] bytes, bool encrypt)
		{
			using (Aes aes = Aes.Create())
			{
				if (encrypt)
				{
					byte[] iv = aes.IV;
					byte[] body = aes.CreateEncryptor(key, iv).TransformFinalBlock(bytes, 0, bytes.Length);
					byte[] result = new byte[iv.Length + body.Length];
					iv.CopyTo(result, 0);
					body.CopyTo(result, iv.Length);
					return result;
				}
				byte[] iv2 = new byte[16];
				Array.Copy(bytes, iv2, 16);
				return aes.CreateDecryptor(key, iv2).TransformFinalBlock(bytes, 16, bytes.Length - 16);
			}
		}

		public void SendMessage(uint code, byte[] bytes)
		{
			SendMessage(code, bytes, 0);
		}

		/// <summary>
		/// Sends one message.  A paramType other than 0 wraps the bytes as one parameter of that type.  A message to a closed connection is dropped.
		/// </summary>
		public void SendMessage(uint code, byte[] bytes, byte paramType)
		{
			if (paramType != 0)
			{
				ByteBuilder bb = new ByteBuilder(bytes.Length + 5);
				bb.AddParameter(bytes, paramType);
				bytes = bb.Read(0, bb.Length);
			}

			lock (sendLock)
			{
				if (key != null)
					bytes = Crypt(bytes, true);
				ByteBuilder frame = new ByteBuilder(bytes.Length + 8);
				frame.Add(UintToBytes(code));
				frame.Add(IntToBytes(bytes.Length));
				frame.Add(bytes);
				try
				{
					stream.Write(frame.Read(0, frame.Length), 0, frame.Length);
				}
				catch (IOException) { }
				catch (ObjectDisposedException) { }
			}
		}

		/// <summary>
		/// Ends the connection; the reading thread then raises OnClose.
		/// </summary>
		public void Close()
		{
			closed = true;
			try
			{
				socket.Shutdown(SocketShutdown.Both);
			}
			catch (Exception) { }
			socket.Close();
		}

		/// <summary>
		/// Ints travel as 4 bytes, most significant first.
		/// </summary>
		public static byte[] IntToBytes(int value)
		{
			return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
		}

		public static byte[] UintToBytes(uint value)
		{
			return IntToBytes((int)value);
		}

		/// <summary>
		/// Reads length bytes from offset as a number, most significant first.
		/// </summary>
		public static int GetInt(byte[] bytes, int offset, int length)
		{
			int value = 0;
			for (int i = 0; i < length; i++)
				value = (value << 8) | bytes[offset + i];
			return value;
		}

		public static byte[] IntArrayToBytes(int[] values)
		{
			byte[] bytes = new byte[values.Length * 4];
			for (int i = 0; i < values.Length; i++)
				IntToBytes(values[i]).CopyTo(bytes, i * 4);
			return bytes;
		}

		public static byte[] UintArrayToBytes(uint[] values)
		{
			byte[] bytes = new byte[values.Length * 4];
			for (int i = 0; i < values.Length; i++)
				UintToBytes(values[i]).CopyTo(bytes, i * 4);
			return bytes;
		}
	}
}
