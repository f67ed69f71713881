// Stand-in for Microsoft SQL Server (which cannot run on this machine), used by the tests and the
// local site. It speaks enough of the TDS protocol for Mono's SqlClient and stores the data in
// SQLite. This file: command line, the listener on 127.0.0.1 and the database files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	static class Program
	{
		/// <summary>Port used when --port is not given.</summary>
		public const int DefaultPort = 14330;

		static int Main(string[] args)
		{
			int port = DefaultPort;
			string dataDir = "data";
			var inits = new List<string>();
			for (int i = 0; i < args.Length; i++)
			{
				string a = args[i];
				Func<string> next = () =>
				{
					if (i + 1 >= args.Length)
						throw new ArgumentException(a + " needs a value");
					return args[++i];
				};
				try
				{
					switch (a)
					{
						case "--port": port = int.Parse(next()); break;
						case "--data": dataDir = next(); break;
						case "--init": inits.Add(next()); break;
						case "-h":
						case "--help":
							Usage(Console.Out);
							return 0;
						default: throw new ArgumentException("unknown option " + a);
					}
				}
				catch (Exception e) when (e is ArgumentException || e is FormatException)
				{
					Console.Error.WriteLine(e.Message);
					Usage(Console.Error);
					return 2;
				}
			}
			foreach (var f in inits)
				if (!File.Exists(f))
				{
					Console.Error.WriteLine("init script not found: " + f);
					return 2;
				}
			var server = new Server(dataDir, inits);
			try
			{
				server.Start(port);
			}
			catch (SocketException e)
			{
				Console.Error.WriteLine("cannot listen on 127.0.0.1:" + port + ": " + e.Message);
				return 1;
			}
			Console.WriteLine("listening on 127.0.0.1:" + server.Port);
			Console.Out.Flush();
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		static void Usage(TextWriter o)
		{
			o.WriteLine("SqlServerStandIn: a SQL Server stand-in speaking TDS on 127.0.0.1, storing data in SQLite.");
			o.WriteLine("  --port N      TCP port on 127.0.0.1 (default " + DefaultPort + "; 0 picks a free one)");
			o.WriteLine("  --data DIR    folder of the database files DIR/<database>.sqlite (default ./data)");
			o.WriteLine("  --init FILE   T-SQL script run when a database file is created (repeatable, in order)");
			o.WriteLine("  --selftest    run the self-test against an in-process server and exit");
		}
	}

	/// <summary>Accepts connections on 127.0.0.1 and opens the database files.</summary>
	sealed class Server
	{
		readonly string dataDir;
		readonly List<string> initScripts;
		readonly Dictionary<string, object> fileLocks = new Dictionary<string, object>();
		TcpListener listener;

		public int Port { get; private set; }

		public Server(string dataDir, IEnumerable<string> initScripts)
		{
			this.dataDir = Path.GetFullPath(dataDir);
			this.initScripts = initScripts.Select(Path.GetFullPath).ToList();
		}

		public void Start(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(AcceptLoop) { IsBackground = true, Name = "accept" }.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		void AcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;   // stopped
				}
				client.NoDelay = true;
				var session = new Session(this, client);
				new Thread(session.Run) { IsBackground = true, Name = "session" }.Start();
			}
		}

		/// <summary>Opens DIR/name.sqlite, creating it and running the init scripts when it is new.</summary>
		public SqliteConnection OpenDatabase(string name)
		{
			if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("..") || name.Contains("\\"))
				throw new ArgumentException("bad database name");
			Directory.CreateDirectory(dataDir);
			string path = Path.Combine(dataDir, name + ".sqlite");
			// SQL Server refuses a login to a database that does not exist (error 4060); here any
			// unknown name creates a new file, and the init scripts fill it.
			if (!File.Exists(path))
			{
				// SQL Server's database names ignore case
				string match = Directory.GetFiles(dataDir, "*.sqlite")
					.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
				if (match != null)
					path = match;
			}
			object gate;
			lock (fileLocks)
			{
				if (!fileLocks.TryGetValue(path, out gate))
					fileLocks[path] = gate = new object();
			}
			lock (gate)
			{
				bool isNew = !File.Exists(path);
				// Mono.Data.Sqlite sets the journal mode on every open (DELETE unless told): keep WAL, so
				// that readers do not wait for a writer's transaction
				var conn = new SqliteConnection("Data Source=" + path + ";Version=3;Pooling=False;Journal Mode=WAL;Synchronous=Normal");
				conn.Open();
				try
				{
					Pragma(conn, "PRAGMA busy_timeout = 30000");
					if (isNew)
						RunInitScripts(conn, name);
				}
				catch (Exception)
				{
					conn.Dispose();
					if (isNew)
						foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
							if (File.Exists(path + suffix))
								File.Delete(path + suffix);
					throw;
				}
				return conn;
			}
		}

		static void Pragma(SqliteConnection conn, string sql)
		{
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		void RunInitScripts(SqliteConnection conn, string database)
		{
			var engine = new Engine(conn, 0, database);
			foreach (var script in initScripts)
			{
				int n = 0;
				foreach (var batch in TSql.SplitGo(File.ReadAllText(script)))
				{
					n++;
					if (batch.Trim().Length == 0)
						continue;
					try
					{
						engine.Execute(batch, null, new TdsWriter(), false, throwErrors: true);
					}
					catch (Exception e)
					{
						string msg = Engine.ToError(e).Message;
						Console.Error.WriteLine("stand-in: init script " + script + ", batch " + n + " failed: " + msg);
						throw new InvalidOperationException("init script " + Path.GetFileName(script) + " failed: " + msg, e);
					}
				}
			}
			if (engine.TranCount > 0)
				engine.CommitTran(new TdsWriter(), true);
		}
	}
}
