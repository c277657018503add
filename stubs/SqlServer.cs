// Stand-in for SQL Server: a TDS server on 127.0.0.1 for the statements that the installer sends.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;
using System.Text.RegularExpressions;

namespace DBInstall
{
	public class SqlServer
	{
		const string Literal = @"'((?:[^']|'')*)'";
		const string DbName = @"(?:\[((?:[^\]]|\]\])*)\]|(\w+))";
		static string masterFile;
		static string databaseList;

		// SqlServer.exe PORT DATADIR
		public static void Main(string[] args)
		{
			Directory.CreateDirectory(args[1]);
			masterFile = Path.GetFullPath(Path.Combine(args[1], "master.mdf"));
			databaseList = Path.Combine(args[1], "sysdatabases.txt");
			File.AppendAllText(masterFile, "");
			File.AppendAllText(databaseList, "");
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			while (true)
			{
				new Thread(Serve).Start(listener.AcceptTcpClient());
			}
		}

		static void Serve(object client)
		{
			Stream stream = ((TcpClient)client).GetStream();
			BinaryReader reader = new BinaryReader(stream);
			byte[] message;
			int type;
			try
			{
				while ((message = Receive(reader, out type)) != null)
				{
					BinaryWriter reply = new BinaryWriter(new MemoryStream());
					if (type == 0x12)
					{
						// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
						reply.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 });
					}
					else if (type == 0x10)
					{
						// LOGINACK: length, interface, TDS 7.4, program name, program version
						reply.Write(new byte[] { 0xAD, 28, 0, 1, 0x74, 0, 0, 4 });
						// The login packet is never read, so any login name and password get this
						// acknowledgement, whereas SQL Server checks them and refuses a failed
						// login.
						Chars(reply, "SqlServer");
						reply.Write(1);
						Done(reply, 0, 0);
					}
					else if (type == 0x01)
					{
						int headers = BitConverter.ToInt32(message, 0);
						lock (databaseList)
						{
							Answer(Encoding.Unicode.GetString(message, headers, message.Length - headers).Trim(), reply);
						}
					}
					byte[] payload = ((MemoryStream)reply.BaseStream).ToArray();
					stream.Write(new byte[] { 4, 1, (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8), 0, 0, 1, 0 }, 0, 8);
					stream.Write(payload, 0, payload.Length);
				}
			}
			catch (IOException)
			{
			}
			((TcpClient)client).Close();
		}

		// a message: packets up to the one whose status ends it; null when the client has gone
		static byte[] Receive(BinaryReader reader, out int type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header;
			do
			{
				header = reader.ReadBytes(8);
				type = header.Length < 8 ? -1 : header[0];
				if (type < 0)
				{
					return null;
				}
				byte[] data = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
				message.Write(data, 0, data.Length);
			}
			while ((header[1] & 1) == 0);
			return message.ToArray();
		}

		static void Answer(string sql, BinaryWriter reply)
		{
			Match m;
			if ((m = Match(sql, @"use\s+" + DbName)).Success)
			{
				// USE only checks that the name is known: no current database is kept for the
				// connection, and the reply has no ENVCHANGE token, which SQL Server sends on a
				// database change.
				if (Find(Name(m)) == null)
				{
					Error(reply, 911, "Database '" + Name(m) + "' does not exist.");
				}
				else
				{
					Done(reply, 0, 0);
				}
			}
			else if ((m = Match(sql, @"select\s+name\s+from\s+master\.\.sysdatabases\s+where\s+name\s+in\s*\((.*)\)")).Success)
			{
				ArrayList names = new ArrayList();
				foreach (Match literal in Regex.Matches(m.Groups[1].Value, Literal))
				{
					string database = Find(Unquote(literal, 1));
					if (database != null)
					{
						names.Add(database);
					}
				}
				Rows(reply, "name", names);
			}
			else if (Match(sql, @"select\s+top\s+1\s+filename\s+from\s+master\.dbo\.sysfiles").Success)
			{
				Rows(reply, "filename", new ArrayList(new string[] { masterFile.Replace('/', '\\') }));
			}
			else if ((m = Match(sql, @"restore\s+database\s+" + DbName + @"\s+from\s+disk\s*=\s*" + Literal + @"\s+with\s+move\s+" + Literal + @"\s+to\s+" + Literal + @"\s*,\s*move\s+" + Literal + @"\s+to\s+" + Literal + @"(\s*,\s*replace)?")).Success)
			{
				if (!File.Exists(Unquote(m, 3).Replace('\\', '/')))
				{
					Error(reply, 3201, "Cannot open backup device '" + Unquote(m, 3) + "'. Operating system error 2(The system cannot find the file specified.).");
					return;
				}
				if (Find(Name(m)) != null && !m.Groups[8].Success)
				{
					Error(reply, 3154, "The backup set holds a backup of a database other than the existing '" + Name(m) + "' database.");
					return;
				}
				// copies the backup to the data file, makes the log file, and records the database in place of one of the same name
				string[] database = { Name(m), Unquote(m, 5).Replace('\\', '/'), Unquote(m, 7).Replace('\\', '/') };
				File.Copy(Unquote(m, 3).Replace('\\', '/'), database[1], true);
				File.Create(database[2]).Close();
				ArrayList lines = new ArrayList();
				foreach (string line in File.ReadAllLines(databaseList))
				{
					if (!line.Split('\t')[0].Equals(Name(m), StringComparison.OrdinalIgnoreCase))
					{
						lines.Add(line);
					}
				}
				lines.Add(string.Join("\t", database));
				File.WriteAllLines(databaseList, (string[])lines.ToArray(typeof(string)));
				Done(reply, 0, 0);
			}
			else
			{
				// Any other statement, such as a batch or one ending in a semicolon, gets error
				// 102 here instead of being run.
				Error(reply, 102, "Incorrect syntax near '" + sql + "'.");
			}
		}

		static Match Match(string sql, string pattern)
		{
			return Regex.Match(sql, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		static string Name(Match m)
		{
			return m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Value;
		}

		static string Unquote(Match m, int group)
		{
			return m.Groups[group].Value.Replace("''", "'");
		}

		// the database's name as recorded, or null; master is one
		static string Find(string name)
		{
			if (name.Equals("master", StringComparison.OrdinalIgnoreCase))
			{
				return "master";
			}
			foreach (string line in File.ReadAllLines(databaseList))
			{
				if (line.Split('\t')[0].Equals(name, StringComparison.OrdinalIgnoreCase))
				{
					return line.Split('\t')[0];
				}
			}
			return null;
		}

		// COLMETADATA of one NVARCHAR column, a row a value, DONE with the count
		static void Rows(BinaryWriter reply, string column, ArrayList values)
		{
			reply.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0xE7, 0, 2, 9, 4, 0xD0, 0, 0x34 });
			Chars(reply, column);
			foreach (string value in values)
			{
				reply.Write((byte)0xD1);
				reply.Write((short)(value.Length * 2));
				reply.Write(Encoding.Unicode.GetBytes(value));
			}
			Done(reply, 0x10, values.Count);
		}

		// ERROR: length, number, state, class, message, server, procedure, line; then DONE
		static void Error(BinaryWriter reply, int number, string message)
		{
			reply.Write((byte)0xAA);
			reply.Write((short)(32 + message.Length * 2));
			reply.Write(number);
			reply.Write(new byte[] { 1, 16 });
			reply.Write((short)message.Length);
			reply.Write(Encoding.Unicode.GetBytes(message));
			Chars(reply, "SqlServer");
			Chars(reply, "");
			reply.Write(1);
			Done(reply, 0x02, 0);
		}

		static void Done(BinaryWriter reply, short status, long rowCount)
		{
			reply.Write((byte)0xFD);
			reply.Write(status);
			reply.Write((short)0);
			reply.Write(rowCount);
		}

		// B_VARCHAR: a one-byte char count, then UTF-16LE
		static void Chars(BinaryWriter writer, string text)
		{
			writer.Write((byte)text.Length);
			writer.Write(Encoding.Unicode.GetBytes(text));
		}
	}
}
