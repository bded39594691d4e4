// A stand-in for SQL Server, not SQL Server itself. It speaks the part of the TDS protocol that the data
// layer's SqlClient calls need (prelogin, login, SQL batches, sp_executesql calls and transactions) and
// really executes every statement on a SQLite database made fresh from Northwind.sql when it starts.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
	public class TdsServer
	{
		/// <summary>
		/// mono SqlServer.exe [port]: serves on 127.0.0.1, port 1433 when none is given, until stopped.
		/// </summary>
		public static void Main(string[] p_args)
		{
			TdsServer server = new TdsServer(p_args.Length > 0 ? int.Parse(p_args[0]) : 1433);
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", server.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Makes a fresh database and listens on p_port of 127.0.0.1; 0 takes a free port.
		/// </summary>
		public TdsServer(int p_port)
		{
			m_database = "Data Source=" + Path.GetTempFileName();
			using (SqliteConnection db = Open())
			using (StreamReader script = new StreamReader(GetType().Assembly.GetManifestResourceStream("Northwind.sql")))
			{
				new SqliteCommand(script.ReadToEnd(), db).ExecuteNonQuery();
			}
			m_listener = new TcpListener(IPAddress.Loopback, p_port);
			m_listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					TcpClient client = m_listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
		}

		private SqliteConnection Open()
		{
			SqliteConnection db = new SqliteConnection(m_database);
			db.Open();
			new SqliteCommand("PRAGMA foreign_keys = ON", db).ExecuteNonQuery();
			return db;
		}

		/// <summary>
		/// One client connection, with its own SQLite connection: each request is answered by one message.
		/// </summary>
		private void Serve(TcpClient p_client)
		{
			using (p_client)
			using (SqliteConnection db = Open())
			{
				try
				{
					Stream stream = p_client.GetStream();
					byte type;
					byte[] request;
					while ((request = Receive(stream, out type)) != null)
					{
						BinaryWriter w = new BinaryWriter(new MemoryStream());
						BinaryReader r = new BinaryReader(new MemoryStream(request));
						if (type == 0x12)
						{
							// PRELOGIN: version 11.0, encryption not supported.
							w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
						}
						else if (type == 0x10)
						{
							// LOGIN7: any login is taken.
							Token(w, 0xE3, x => { x.Write((byte)1); BVarChar(x, "Northwind"); BVarChar(x, "master"); });
							Token(w, 0xE3, x => { x.Write((byte)7); x.Write((byte)5); x.Write(Collation); x.Write((byte)0); });
							Token(w, 0xAD, x => { x.Write((byte)1); x.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(x, "SQL Server stand-in"); x.Write(0x0B); });
							Done(w, 0xFD, 0, 0);
						}
						else
						{
							// Past ALL_HEADERS, whose first DWORD is its whole length.
							r.BaseStream.Position = r.ReadInt32();
							if (type == 0x01)
							{
								Execute(db, w, Encoding.Unicode.GetString(r.ReadBytes(request.Length)), new Dictionary<string, object>(), 0xFD);
							}
							else if (type == 0x03)
							{
								Call(db, w, r);
							}
							else
							{
								Transaction(db, w, r.ReadUInt16());
							}
						}
						Send(stream, ((MemoryStream)w.BaseStream).ToArray());
					}
				}
				catch (IOException)
				{
					// The client went away.
				}
			}
		}

		/// <summary>
		/// An RPC request: sp_executesql with the statement, the parameters' declarations and their values.
		/// </summary>
		private static void Call(SqliteConnection p_db, BinaryWriter p_w, BinaryReader p_r)
		{
			int nameLength = p_r.ReadUInt16();
			p_r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
			p_r.ReadUInt16();
			List<object> values = new List<object>();
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			while (p_r.BaseStream.Position < p_r.BaseStream.Length)
			{
				string name = Encoding.Unicode.GetString(p_r.ReadBytes(p_r.ReadByte() * 2));
				p_r.ReadByte();
				values.Add(ReadValue(p_r));
				if (values.Count > 2)
				{
					parameters[name] = values[values.Count - 1] ?? DBNull.Value;
				}
			}
			Execute(p_db, p_w, (string)values[0], parameters, 0xFE);
		}

		/// <summary>
		/// A parameter's TYPE_INFO and value: int, nvarchar or nchar, datetime and money; null comes back as null.
		/// </summary>
		private static object ReadValue(BinaryReader p_r)
		{
			byte type = p_r.ReadByte();
			if (type == 0xE7 || type == 0xEF)
			{
				p_r.ReadBytes(7);
				int length = p_r.ReadUInt16();
				return length == 0xFFFF ? null : Encoding.Unicode.GetString(p_r.ReadBytes(length));
			}
			p_r.ReadByte();
			if (p_r.ReadByte() == 0)
			{
				return null;
			}
			switch (type)
			{
				case 0x26: return p_r.ReadInt32();
				case 0x6F: return new SqlDateTime(p_r.ReadInt32(), p_r.ReadInt32()).Value.ToString(DateForm);
				case 0x6E: return (((long)p_r.ReadInt32() << 32) | p_r.ReadUInt32()) / 10000m;
			}
			throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
		}

		/// <summary>
		/// Runs each statement in turn: a SELECT gives its rows, any other statement the rows it affected.
		/// The last token is p_done: DONE for a batch, DONEPROC for a call, with the error bit on a failure.
		/// </summary>
		private static void Execute(SqliteConnection p_db, BinaryWriter p_w, string p_sql, Dictionary<string, object> p_parameters, byte p_done)
		{
			byte done = p_done == 0xFE ? (byte)0xFF : (byte)0xFD;
			try
			{
				foreach (string statement in Regex.Replace(p_sql, @"SCOPE_IDENTITY\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase).Split(';'))
				{
					if (statement.Trim().Length == 0)
					{
						continue;
					}
					SqliteCommand command = new SqliteCommand(statement, p_db);
					foreach (KeyValuePair<string, object> parameter in p_parameters)
					{
						command.Parameters.AddWithValue(parameter.Key, parameter.Value);
					}
					if (statement.Trim().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
					{
						using (SqliteDataReader reader = command.ExecuteReader())
						{
							Rows(p_w, reader);
						}
						Done(p_w, done, 0x01, 0);
					}
					else
					{
						Done(p_w, done, 0x11, command.ExecuteNonQuery());
					}
				}
				Done(p_w, p_done, 0, 0);
			}
			catch (SqliteException e)
			{
				Error(p_w, e.Message);
				Done(p_w, p_done, 0x02, 0);
			}
		}

		/// <summary>
		/// COLMETADATA typed from each column's declared type, then a ROW token for each row.
		/// </summary>
		private static void Rows(BinaryWriter p_w, SqliteDataReader p_reader)
		{
			byte[] types = new byte[p_reader.FieldCount];
			p_w.Write((byte)0x81);
			p_w.Write((ushort)types.Length);
			for (int i = 0; i < types.Length; i++)
			{
				string declared = p_reader.GetDataTypeName(i).ToLowerInvariant();
				types[i] = declared.Contains("int") ? (byte)0x26 : declared.Contains("date") ? (byte)0x6F : declared.Contains("money") ? (byte)0x6E : (byte)0xE7;
				p_w.Write(0);
				p_w.Write((ushort)1);
				p_w.Write(types[i]);
				if (types[i] == 0xE7)
				{
					p_w.Write((ushort)8000);
					p_w.Write(Collation);
				}
				else
				{
					p_w.Write((byte)(types[i] == 0x26 ? 4 : 8));
				}
				BVarChar(p_w, p_reader.GetName(i));
			}
			while (p_reader.Read())
			{
				p_w.Write((byte)0xD1);
				for (int i = 0; i < types.Length; i++)
				{
					object value = p_reader.GetValue(i);
					if (types[i] == 0xE7)
					{
						byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
						p_w.Write((ushort)(text == null ? 0xFFFF : text.Length));
						p_w.Write(text ?? new byte[0]);
					}
					else if (value is DBNull)
					{
						p_w.Write((byte)0);
					}
					else if (types[i] == 0x26)
					{
						p_w.Write((byte)4);
						p_w.Write(Convert.ToInt32(value));
					}
					else if (types[i] == 0x6F)
					{
						SqlDateTime date = new SqlDateTime(Convert.ToDateTime(value, CultureInfo.InvariantCulture));
						p_w.Write((byte)8);
						p_w.Write(date.DayTicks);
						p_w.Write(date.TimeTicks);
					}
					else
					{
						long money = (long)(Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 10000);
						p_w.Write((byte)8);
						p_w.Write((int)(money >> 32));
						p_w.Write((int)money);
					}
				}
			}
		}

		/// <summary>
		/// A transaction-manager request: 5 begins, 7 commits, 8 rolls back, answered with the matching ENVCHANGE.
		/// </summary>
		private static void Transaction(SqliteConnection p_db, BinaryWriter p_w, int p_request)
		{
			try
			{
				new SqliteCommand(p_request == 5 ? "BEGIN" : p_request == 7 ? "COMMIT" : "ROLLBACK", p_db).ExecuteNonQuery();
			}
			catch (SqliteException e)
			{
				Error(p_w, e.Message);
				Done(p_w, 0xFD, 0x02, 0);
				return;
			}
			Token(p_w, 0xE3, x =>
			{
				x.Write((byte)(p_request == 5 ? 8 : p_request == 7 ? 9 : 10));
				x.Write((byte)(p_request == 5 ? 8 : 0));
				x.Write(new byte[p_request == 5 ? 8 : 0]);
				x.Write((byte)(p_request == 5 ? 0 : 8));
				x.Write(new byte[p_request == 5 ? 0 : 8]);
			});
			Done(p_w, 0xFD, 0, 0);
		}

		private static void Error(BinaryWriter p_w, string p_message)
		{
			Token(p_w, 0xAA, x =>
			{
				x.Write(50000);
				x.Write((byte)1);
				x.Write((byte)16);
				x.Write((ushort)p_message.Length);
				x.Write(Encoding.Unicode.GetBytes(p_message));
				BVarChar(x, "127.0.0.1");
				BVarChar(x, "");
				x.Write(1);
			});
		}

		private static void Done(BinaryWriter p_w, byte p_token, int p_status, long p_count)
		{
			p_w.Write(p_token);
			p_w.Write((ushort)p_status);
			p_w.Write((ushort)0);
			p_w.Write(p_count);
		}

		private static void Token(BinaryWriter p_w, byte p_token, Action<BinaryWriter> p_body)
		{
			BinaryWriter body = new BinaryWriter(new MemoryStream());
			p_body(body);
			byte[] bytes = ((MemoryStream)body.BaseStream).ToArray();
			p_w.Write(p_token);
			p_w.Write((ushort)bytes.Length);
			p_w.Write(bytes);
		}

		private static void BVarChar(BinaryWriter p_w, string p_text)
		{
			p_w.Write((byte)p_text.Length);
			p_w.Write(Encoding.Unicode.GetBytes(p_text));
		}

		/// <summary>
		/// Reads one whole message, which may come in several packets; null when the client has gone.
		/// </summary>
		private static byte[] Receive(Stream p_stream, out byte p_type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			p_type = 0;
			do
			{
				if (!ReadFully(p_stream, header))
				{
					return null;
				}
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadFully(p_stream, body))
				{
					return null;
				}
				message.Write(body, 0, body.Length);
			} while ((header[1] & 1) == 0);
			p_type = header[0];
			return message.ToArray();
		}

		private static bool ReadFully(Stream p_stream, byte[] p_buffer)
		{
			int read = 0;
			int count = 1;
			while (read < p_buffer.Length && (count = p_stream.Read(p_buffer, read, p_buffer.Length - read)) > 0)
			{
				read += count;
			}
			return read == p_buffer.Length;
		}

		/// <summary>
		/// Sends a tabular-result message in packets of at most 4096 bytes.
		/// </summary>
		private static void Send(Stream p_stream, byte[] p_data)
		{
			int offset = 0;
			do
			{
				int length = Math.Min(4088, p_data.Length - offset);
				bool last = offset + length == p_data.Length;
				p_stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
				p_stream.Write(p_data, offset, length);
				offset += length;
			} while (offset < p_data.Length);
		}

		/// <summary>
		/// Latin1_General_CI_AS, and the one text form of every datetime in the database.
		/// </summary>
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private const string DateForm = "yyyy-MM-dd HH:mm:ss.fff";

		private readonly string m_database;
		private readonly TcpListener m_listener;
	}
}
