namespace TelvoNo.Net
{
	using System;
	using System.Text;

	/// <summary>
	/// One typed value of a message: its type (0 none, 1 int, 2 uint, 3 string, 4 bytes) and its bytes.
	/// </summary>
	public struct Parameter
	{
		public byte[] content;
		public byte Type;

		public Parameter(byte[] content, byte type)
		{
			this.content = content;
			this.Type = type;
		}
	}

	/// <summary>
	/// A growing byte buffer that holds a list of typed parameters.  Each parameter is written as its type byte, a 4-byte length and its content.
	/// </summary>
	public class ByteBuilder
	{
		private byte[] buffer;
		private int length;

		public ByteBuilder() : this(64)
		{
		}

		public ByteBuilder(int capacity)
		{
			buffer = new byte[Math.Max(capacity, 16)];
		}

		public ByteBuilder(byte[] bytes, int len) : this(bytes, 0, len)
		{
		}

		public ByteBuilder(byte[] bytes, int offset, int len) : this(len)
		{
			Append(bytes, offset, len);
		}

		/// <summary>
		/// Number of bytes held.
		/// </summary>
		public int Length { get { return length; } }

		private void Append(byte[] bytes, int offset, int len)
		{
			if (length + len > buffer.Length)
			{
				byte[] larger = new byte[Math.Max(buffer.Length * 2, length + len)];
				Array.Copy(buffer, larger, length);
				buffer = larger;
			}
			Array.Copy(bytes, offset, buffer, length, len);
			length += len;
		}

		/// <summary>
		/// Adds the bytes as they are, with no type or length.
		/// </summary>
		public void Add(byte[] bytes)
		{
			Append(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Adds the bytes as one parameter of the given type.
		/// </summary>
		public void AddParameter(byte[] bytes, byte type)
		{
			Append(new byte[] { type }, 0, 1);
			Add(ClientInfo.IntToBytes(bytes.Length));
			Add(bytes);
		}

		public void AddParameter(Parameter p)
		{
			AddParameter(p.content, p.Type);
		}

		/// <summary>
		/// Copies len bytes from offset.
		/// </summary>
		public byte[] Read(int offset, int len)
		{
			if (offset < 0 || len < 0 || offset + len > length)
				throw new ArgumentException("Cannot read " + len + " bytes at " + offset + " of " + length);
			byte[] bytes = new byte[len];
			Array.Copy(buffer, offset, bytes, 0, len);
			return bytes;
		}

		/// <summary>
		/// Reads the parameter that starts at pos and moves pos past it.  A missing or cut parameter throws an ArgumentException.
		/// </summary>
		public Parameter GetParameter(ref int pos)
		{
			if (pos < 0 || pos + 5 > length)
				throw new ArgumentException("No parameter at " + pos + " of " + length);
			int len = ClientInfo.GetInt(buffer, pos + 1, 4);
			if (len < 0 || pos + 5 + len > length)
				throw new ArgumentException("Parameter at " + pos + " runs past the end");
			Parameter p = new Parameter(Read(pos + 5, len), buffer[pos]);
			pos += 5 + len;
			return p;
		}

		public void Clear()
		{
			length = 0;
		}

		/// <summary>
		/// Text of a parameter for the logs: a number, a quoted string, or a byte count.
		/// </summary>
		public static string FormatParameter(Parameter p)
		{
			if (p.content == null)
				return "(none)";
			if (p.Type == 1 && p.content.Length == 4)
				return ClientInfo.GetInt(p.content, 0, 4).ToString();
			if (p.Type == 2 && p.content.Length == 4)
				return ((uint)ClientInfo.GetInt(p.content, 0, 4)).ToString();
			if (p.Type == 3)
				return "\"" + Encoding.UTF8.GetString(p.content) + "\"";
			return p.content.Length + " bytes of type " + p.Type;
		}
	}
}
