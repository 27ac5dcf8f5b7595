// A stand-in for SQL Server, for this project's development and tests only: a small TDS server on
// 127.0.0.1 that Mono's System.Data.SqlClient connects to, keeping each database in an SQLite file.
//   mono SqlServer.exe --port 1433 --data <folder> [--script <database> <file.sql>]... [--trace]
// --trace prints each request's SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
	internal static class Program
	{
		static int Main(string[] args)
		{
			int port = 1433;
			string data = "data";
			List<string[]> scripts = new List<string[]>();
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
				else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
				else if (args[i] == "--trace") Connection.Trace = true;
				else if (args[i] == "--script" && i + 2 < args.Length) { scripts.Add(new string[] { args[i + 1], args[i + 2] }); i += 2; }
				else
				{
					Console.Error.WriteLine("usage: SqlServer.exe --port <port> --data <folder> [--script <database> <file.sql>]... [--trace]");
					return 2;
				}
			}
			Directory.CreateDirectory(data);
			Functions.Register();
			foreach (string[] script in scripts)
				if (!RunScript(data, script[0], script[1])) return 1;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + Path.GetFullPath(data));
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Connection connection = new Connection(client, data);
				Thread thread = new Thread(connection.Serve);
				thread.IsBackground = true;
				thread.Start();
			}
		}

		/// <summary>Runs a T-SQL script (batches separated by GO lines) into a database.</summary>
		static bool RunScript(string data, string database, string file)
		{
			TdsWriter sink = new TdsWriter();
			Session session = new Session(data, sink);
			session.Use(database);
			string[] batches = Regex.Split(File.ReadAllText(file), @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			int failures = 0;
			foreach (string batch in batches)
			{
				if (batch.Trim().Length == 0) continue;
				session.Batch(batch);
				byte[] tokens = sink.ToArray();
				if (tokens.Length >= 13 && (tokens[tokens.Length - 12] & 0x02) != 0) failures++;
			}
			session.Close();
			Console.WriteLine("script " + file + " into " + database + ": " + batches.Length + " batches, " + failures + " failed");
			if (failures == 0) return true;
			// a half-loaded database is removed, so that the next start loads the script again
			File.Delete(session.FileOf(database));
			return false;
		}
	}

	/// <summary>One client connection: PRELOGIN, LOGIN7, then requests until the client leaves or is killed.</summary>
	internal class Connection
	{
		const byte c_Batch = 1, c_Rpc = 3, c_Reply = 4, c_Attention = 6, c_BulkLoad = 7, c_Transaction = 14, c_Login = 16, c_PreLogin = 18;
		static readonly Dictionary<int, Connection> s_Connections = new Dictionary<int, Connection>();
		static int s_LastSpid = 50;

		readonly TcpClient m_Client;
		readonly NetworkStream m_Stream;
		readonly string m_Data;
		readonly TdsWriter m_Out = new TdsWriter();
		Session m_Session;
		int m_PacketSize = 4096;
		readonly int m_Spid = Interlocked.Increment(ref s_LastSpid);
		volatile bool m_Killed;

		public static bool Trace;

		public Connection(TcpClient client, string data)
		{
			m_Client = client;
			m_Stream = client.GetStream();
			m_Data = data;
			lock (s_Connections) s_Connections[m_Spid] = this;
		}

		/// <summary>KILL: the connection's running command stops at its next row and answers error 596, and the connection closes.</summary>
		public static void Kill(int spid)
		{
			lock (s_Connections)
			{
				Connection c;
				if (!s_Connections.TryGetValue(spid, out c)) throw new TsqlException(6106, "Process ID " + spid + " is not an active process ID.");
				c.m_Killed = true;
				if (c.m_Session != null) c.m_Session.Cancel();
				c.m_Client.Client.Shutdown(SocketShutdown.Receive);
			}
		}

		public void Serve()
		{
			try
			{
				while (true)
				{
					byte type, status;
					byte[] message = Receive(out type, out status);
					if (message == null) break;
					if (m_Session != null && (status & 0x08) != 0) m_Session.Reset();
					switch (type)
					{
						case c_PreLogin: PreLogin(); break;
						case c_Login: Login(message); break;
						case c_Batch:
							TdsReader batch = new TdsReader(message, 0);
							batch.SkipHeaders();
							string sql = Encoding.Unicode.GetString(message, batch.Position, message.Length - batch.Position);
							if (Trace) Console.WriteLine("batch: " + sql);
							m_Session.Batch(sql);
							break;
						case c_Rpc: Rpc(message); break;
						case c_BulkLoad: m_Session.BulkLoad(new TdsReader(message, 0)); break;
						case c_Transaction: Transaction(message); break;
						// SQL Server stops the running request when an attention arrives. Here
						// requests are read one at a time, so the earlier request has already
						// finished when this message is read. Only the acknowledging DONE is sent.
						case c_Attention: m_Out.Done(0xFD, 0x20, 0, 0); break;
						default: throw new InvalidDataException("TDS message type " + type + " is not handled by the stand-in");
					}
					if (m_Killed)
					{
						m_Out.ToArray();
						m_Out.Error(596, 21, "Cannot continue the execution because the session is in the kill state.", null, 1);
						m_Out.Done(0xFD, 0x02, 0, 0);
					}
					Send(c_Reply, m_Out.ToArray());
					if (m_Killed) break;
				}
			}
			catch (IOException) { }
			catch (SocketException) { }
			catch (Exception ex)
			{
				Console.Error.WriteLine("connection ended: " + ex);
			}
			finally
			{
				lock (s_Connections) s_Connections.Remove(m_Spid);
				if (m_Session != null) m_Session.Close();
				m_Client.Close();
			}
		}

		byte[] Receive(out byte type, out byte status)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = status = 0;
			bool first = true;
			while (true)
			{
				if (!Fill(header, 8)) return null;
				if (first) { type = header[0]; status = header[1]; first = false; }
				int length = (header[2] << 8) | header[3];
				byte[] body = new byte[length - 8];
				if (!Fill(body, body.Length)) return null;
				message.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0) return message.ToArray();
			}
		}

		bool Fill(byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = m_Stream.Read(buffer, read, count - read);
				if (n <= 0) return false;
				read += n;
			}
			return true;
		}

		void Send(byte type, byte[] data)
		{
			int chunk = m_PacketSize - 8, offset = 0;
			byte id = 1;
			do
			{
				int n = Math.Min(chunk, data.Length - offset);
				bool last = offset + n >= data.Length;
				byte[] packet = new byte[n + 8];
				packet[0] = type;
				packet[1] = (byte)(last ? 1 : 0);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				packet[4] = (byte)(m_Spid >> 8);
				packet[5] = (byte)m_Spid;
				packet[6] = id++;
				Array.Copy(data, offset, packet, 8, n);
				m_Stream.Write(packet, 0, packet.Length);
				offset += n;
			}
			while (offset < data.Length);
		}

		/// <summary>PRELOGIN answer: version, no encryption, no MARS.</summary>
		void PreLogin()
		{
			byte[][] options = {
				new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
				new byte[] { 2 },
				new byte[] { 0 },
				new byte[] { 0 }
			};
			byte[] tokens = { 0, 1, 2, 4 };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				m_Out.Byte(tokens[i]);
				m_Out.Byte(offset >> 8); m_Out.Byte(offset);
				m_Out.Byte(options[i].Length >> 8); m_Out.Byte(options[i].Length);
				offset += options[i].Length;
			}
			m_Out.Byte(0xFF);
			foreach (byte[] o in options) m_Out.Bytes(o);
		}

		/// <summary>LOGIN7: any SQL login is accepted; the database is opened (created when absent).</summary>
		void Login(byte[] m)
		{
			TdsReader r = new TdsReader(m, 8);
			int packetSize = r.Int();
			r.Position = 68;
			int dbOffset = r.UShort(), dbLength = r.UShort();
			r.Position = dbOffset;
			string database = r.Unicode(dbLength);
			if (packetSize >= 512 && packetSize <= 32767) m_PacketSize = packetSize;
			m_Session = new Session(m_Data, m_Out);
			m_Session.Spid = m_Spid;
			m_Session.Use(database);
			m_Out.EnvChange(1, m_Session.Database, "master");
			m_Out.EnvChangeBinary(7, Column.Collation, new byte[0]);
			m_Out.LoginAck();
			m_Out.EnvChange(4, m_PacketSize.ToString(), "4096");
			m_Out.Done(0xFD, 0, 0, 0);
		}

		void Rpc(byte[] m)
		{
			TdsReader r = new TdsReader(m, 0);
			r.SkipHeaders();
			int nameLength = r.UShort();
			string name;
			if (nameLength == 0xFFFF)
			{
				int id = r.UShort();
				if (id != 10) throw new InvalidDataException("RPC procedure id " + id + " is not handled by the stand-in");
				name = "sp_executesql";
			}
			else name = r.Unicode(nameLength);
			r.UShort();
			List<Parameter> args = new List<Parameter>();
			while (!r.AtEnd)
			{
				Parameter p = new Parameter();
				p.Name = r.BVarChar();
				p.Output = (r.Byte() & 0x01) != 0;
				p.Type = r.TypeInfo();
				p.Value = r.Value(p.Type);
				args.Add(p);
			}
			if (Trace)
			{
				StringBuilder sb = new StringBuilder("rpc: " + name);
				foreach (Parameter p in args) sb.Append(' ').Append(p.Name).Append('=').Append(p.Value is string || p.Value == null ? p.Value : p.Value + " (" + p.Value.GetType().Name + ")");
				Console.WriteLine(sb);
			}
			m_Session.Rpc(name, args);
		}

		/// <summary>Transaction manager requests: begin, commit, rollback.</summary>
		void Transaction(byte[] m)
		{
			TdsReader r = new TdsReader(m, 0);
			r.SkipHeaders();
			int request = r.UShort();
			try
			{
				switch (request)
				{
					case 5: m_Session.BeginTransaction(); break;
					case 7: m_Session.CommitTransaction(); break;
					case 8: m_Session.RollbackTransaction(); break;
					// SQL Server also handles other transaction manager requests, such as save
					// points. Here only begin, commit and rollback are handled; the others come
					// back as error 50000 and leave the connection open.
					default: throw new TsqlException(50000, "Transaction request " + request + " is not supported by the stand-in.");
				}
				m_Out.Done(0xFD, 0, 0, 0);
			}
			catch (Exception ex)
			{
				m_Session.Error(ex);
				m_Out.Done(0xFD, 0x02, 0, 0);
			}
		}
	}
}
