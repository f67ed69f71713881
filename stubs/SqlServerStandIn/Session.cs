// Stand-in for Microsoft SQL Server (which cannot run on this machine), used by the tests and the
// local site. It speaks enough of the TDS protocol for Mono's SqlClient and stores the data in
// SQLite. This file: one client connection (pre-login, login, batches, RPC, transaction requests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	sealed class Session
	{
		const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, TransactionManager = 0x0E, Attention = 0x06;
		static int lastSpid = 50;

		readonly Server server;
		readonly TcpClient client;
		TdsChannel channel;
		SqliteConnection conn;
		Engine engine;
		int newPacketSize;

		public Session(Server server, TcpClient client)
		{
			this.server = server;
			this.client = client;
		}

		public void Run()
		{
			try
			{
				using (client)
				using (var stream = client.GetStream())
				{
					channel = new TdsChannel(stream, (ushort)Interlocked.Increment(ref lastSpid));
					while (true)
					{
						var msg = channel.Read();
						if (msg == null || !Handle(msg))
							break;
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("stand-in: session ended by " + e);
			}
			finally
			{
				if (conn != null)
					conn.Dispose();   // an open transaction is rolled back with the connection
			}
		}

		/// <summary>Answers one request; returns false to close the connection.</summary>
		bool Handle(TdsChannel.Message msg)
		{
			var w = new TdsWriter();
			bool keep = true;
			switch (msg.Type)
			{
				case PreLogin:
					WritePreLogin(w);
					break;
				case Login7:
					keep = DoLogin(msg.Data, w);
					break;
				case Attention:
					w.Done(TdsWriter.TokDone, TdsWriter.DoneAttn, 0, 0);
					break;
				case SqlBatch:
				case Rpc:
				case TransactionManager:
					if (engine == null)
						return false;
					if ((msg.Status & 0x18) != 0)
					{
						// RESETCONNECTION / RESETCONNECTIONSKIPTRAN: the pool reuses this connection
						if ((msg.Status & 0x10) == 0)
							engine.Reset();
						w.EnvChange(18, (byte[])null, (byte[])null);
					}
					try
					{
						if (msg.Type == SqlBatch)
							DoBatch(msg.Data, w);
						else if (msg.Type == Rpc)
							DoRpc(msg.Data, w);
						else
							DoTransaction(msg.Data, w);
					}
					catch (Exception e)
					{
						// a request the stand-in could not even read
						var err = Engine.ToError(e);
						w.Message(true, err.Number, 1, err.Severity, err.Message);
						w.Done(TdsWriter.TokDone, TdsWriter.DoneError, 0, 0);
					}
					break;
				default:
					return false;
			}
			channel.Write(0x04, w.Buffer, w.Length);
			if (newPacketSize > 0)
			{
				// the negotiated packet size applies after the login response
				channel.PacketSize = newPacketSize;
				newPacketSize = 0;
			}
			return keep;
		}

		static void WritePreLogin(TdsWriter w)
		{
			// options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then their data
			byte[][] data =
			{
				new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 },
				new byte[] { 2 },
				new byte[] { 0 },
				new byte[0],
				new byte[] { 0 },
			};
			int offset = data.Length * 5 + 1;
			for (int i = 0; i < data.Length; i++)
			{
				w.U8(i);
				w.U8(offset >> 8); w.U8(offset);
				w.U8(data[i].Length >> 8); w.U8(data[i].Length);
				offset += data[i].Length;
			}
			w.U8(0xFF);
			foreach (var d in data)
				w.Bytes(d);
		}

		bool DoLogin(byte[] data, TdsWriter w)
		{
			Func<int, string> field = pos =>
			{
				int off = data[pos] | (data[pos + 1] << 8), len = data[pos + 2] | (data[pos + 3] << 8);
				return len == 0 ? "" : Encoding.Unicode.GetString(data, off, len * 2);
			};
			// No user name or password is read, so every login is accepted, where SQL Server
			// checks the credentials.
			int packetSize = BitConverter.ToInt32(data, 8);
			string database = field(68);
			// SQL Server would use the login's default database; here an empty name always means
			// master.
			if (database.Length == 0)
				database = "master";
			try
			{
				conn = server.OpenDatabase(database);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("stand-in: cannot open database '" + database + "': " + e.Message);
				w.Message(true, 4060, 1, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed. (" + e.Message + ")");
				w.Done(TdsWriter.TokDone, TdsWriter.DoneError, 0, 0);
				return false;
			}
			engine = new Engine(conn, channel.Spid, database);
			if (packetSize < 512 || packetSize > 32767)
				packetSize = 4096;
			w.EnvChange(1, database, "master");
			w.Message(false, 5701, 2, 0, "Changed database context to '" + database + "'.");
			w.EnvChange(2, "us_english", "");
			w.EnvChange(7, TdsWriter.Collation, null);
			w.LoginAck();
			w.EnvChange(4, packetSize.ToString(), "4096");
			w.Done(TdsWriter.TokDone, 0, 0, 0);
			newPacketSize = packetSize;
			return true;
		}

		void DoBatch(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data);
			r.SkipAllHeaders();
			string sql = Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos);
			engine.Execute(sql, null, w, false);
		}

		sealed class RpcParam
		{
			public string Name;
			public TdsTypeInfo Type;
			public object Value;
		}

		void DoRpc(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data);
			r.SkipAllHeaders();
			while (!r.AtEnd)
			{
				string procName = null;
				int procId = 0;
				int nameLength = r.U16();
				if (nameLength == 0xFFFF)
					procId = r.U16();
				else
					procName = r.Chars(nameLength);
				r.U16();   // option flags
				var ps = new List<RpcParam>();
				while (!r.AtEnd && r.Peek() != 0x80 && r.Peek() != 0xFF && r.Peek() != 0xFE)
				{
					var p = new RpcParam { Name = r.BVarChar() };
					r.U8();   // status flags (output parameters are not sent back)
					p.Type = TdsValues.ReadTypeInfo(r);
					p.Value = TdsValues.ReadValue(r, p.Type);
					ps.Add(p);
				}
				bool more = !r.AtEnd;
				if (more)
					r.U8();
				string bare = procName == null ? null : procName.Replace("[", "").Replace("]", "");
				if (bare != null && bare.StartsWith("sys.", StringComparison.OrdinalIgnoreCase))
					bare = bare.Substring(4);
				if (procId == 10 || string.Equals(bare, "sp_executesql", StringComparison.OrdinalIgnoreCase))
				{
					if (ps.Count == 0 || !(ps[0].Value is string))
						throw new TSqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
					var vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
					for (int i = 2; i < ps.Count; i++)
					{
						string name = ps[i].Name.StartsWith("@") ? ps[i].Name : "@" + ps[i].Name;
						vars[name.ToLowerInvariant()] = new Variable(ParamType(ps[i].Type), Engine.ToSqlite(ps[i].Value));
					}
					engine.Execute((string)ps[0].Value, vars, w, true, more: more);
				}
				else
				{
					string shown = procName ?? ("#" + procId);
					w.Message(true, 2812, 62, 16, "Could not find stored procedure '" + shown + "'. The SQL Server stand-in runs only sp_executesql.");
					w.Done(TdsWriter.TokDoneProc, TdsWriter.DoneError | (more ? TdsWriter.DoneMore : 0), 0xE0, 0);
				}
			}
		}

		static string ParamType(TdsTypeInfo ti)
		{
			string name = TdsValues.TypeName(ti);
			if (name == "decimal")
				return "decimal(" + Math.Max((byte)1, ti.Precision) + "," + ti.Scale + ")";
			return name;
		}

		void DoTransaction(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data);
			r.SkipAllHeaders();
			int request = r.U16();
			try
			{
				switch (request)
				{
					case 5:   // TM_BEGIN_XACT
						r.U8();   // isolation level: SQLite transactions are serializable
						engine.BeginTran(w);
						break;
					case 7:   // TM_COMMIT_XACT
						{
							if (!r.AtEnd) r.BVarChar();
							int flags = r.AtEnd ? 0 : r.U8();
							engine.CommitTran(w, true);
							if ((flags & 1) != 0)
								engine.BeginTran(w);
							break;
						}
					case 8:   // TM_ROLLBACK_XACT
						{
							string name = r.AtEnd ? "" : r.BVarChar();
							int flags = r.AtEnd ? 0 : r.U8();
							engine.RollbackTran(w, name);
							if ((flags & 1) != 0)
								engine.BeginTran(w);
							break;
						}
					case 9:   // TM_SAVE_XACT
						engine.SaveTran(r.BVarChar());
						break;
					default:
						throw new TSqlError(40000, "Distributed transactions are not supported by the SQL Server stand-in.");
				}
				w.Done(TdsWriter.TokDone, 0, 0, 0);
			}
			catch (Exception e)
			{
				var err = Engine.ToError(e);
				w.Message(true, err.Number, 1, err.Severity, err.Message);
				w.Done(TdsWriter.TokDone, TdsWriter.DoneError, 0, 0);
			}
		}
	}
}
