// Stand-in for SQL Server, used because no SQL Server can be had here.
// The listener and the storage: one SQLite file per database in the data folder, master
// holding the logins. Start it with new SqlServer(port, folder, saPassword).Start().
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>A SQL Server stand-in listening on 127.0.0.1 that stores its data in SQLite files.</summary>
public sealed class SqlServer : IDisposable
{
    readonly int _requestedPort;
    TcpListener? _listener;
    Thread? _acceptThread;
    readonly List<Session> _sessions = new();
    readonly object _logLock = new();
    StreamWriter? _log;
    int _nextSpid = 51;
    readonly Dictionary<string, int> _dbVersions = new(StringComparer.OrdinalIgnoreCase);

    public string DataFolder { get; }
    public string AdminPassword { get; }
    public string AdminLogin => "sa";
    public int Port { get; private set; }
    /// <summary>Also write the log to the console (the command line turns this on).</summary>
    public bool LogToConsole { get; set; }
    /// <summary>The log of batches, RPCs and the SQLite statements run for them.</summary>
    public string LogPath => Path.Combine(DataFolder, "sqlserver-standin.log");
    /// <summary>
    /// The server name is always LOCALHOST in this stub, whereas SQL Server reports its own machine
    /// or instance name.
    /// </summary>
    public string ServerName => "LOCALHOST";

    public SqlServer(int port, string dataFolder, string adminPassword)
    {
        _requestedPort = port;
        DataFolder = Path.GetFullPath(dataFolder);
        AdminPassword = adminPassword;
    }

    public void Start()
    {
        Directory.CreateDirectory(DataFolder);
        _log = new StreamWriter(new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        using (var c = Open("master")) Storage.EnsureMaster(c);
        _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Log($"listening on 127.0.0.1:{Port}, data in {DataFolder}");
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "sqlserver-standin-accept" };
        _acceptThread.Start();
    }

    void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener!.AcceptTcpClient(); }
            catch { return; }
            client.NoDelay = true;
            var s = new Session(this, client, Interlocked.Increment(ref _nextSpid));
            lock (_sessions) _sessions.Add(s);
            new Thread(() => { s.Run(); lock (_sessions) _sessions.Remove(s); }) { IsBackground = true, Name = $"spid{s.Spid}" }.Start();
        }
    }

    public void Dispose()
    {
        try { _listener?.Stop(); } catch { }
        lock (_sessions) foreach (var s in _sessions.ToArray()) s.Close();
        SqliteConnection.ClearAllPools();
        lock (_logLock) { _log?.Dispose(); _log = null; }
    }

    public void Log(string text)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} {text}";
        lock (_logLock)
        {
            _log?.WriteLine(line);
            if (LogToConsole) Console.WriteLine(line);
        }
    }

    // ---------------------------------------------------------------- databases
    public string DbPath(string name) => Path.Combine(DataFolder, name.ToLowerInvariant() + ".sqlite");

    /// <summary>
    /// tempdb counts as missing here unless a tempdb.sqlite file exists, even though Databases
    /// lists it and Open maps it to master; in SQL Server tempdb always exists.
    /// </summary>
    public bool DbExists(string name) => name.Equals("master", StringComparison.OrdinalIgnoreCase) || File.Exists(DbPath(name));

    public IEnumerable<string> Databases()
    {
        yield return "master";
        yield return "tempdb";
        foreach (var f in Directory.GetFiles(DataFolder, "*.sqlite").OrderBy(f => f))
        {
            var n = Path.GetFileNameWithoutExtension(f);
            if (n != "master" && n != "tempdb") yield return Storage.DisplayName(this, n);
        }
    }

    public SqliteConnection Open(string db)
    {
        // tempdb shares the master file here, so objects created in tempdb stay in master across
        // restarts, whereas in SQL Server tempdb is a separate database rebuilt at each start.
        if (db.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) db = "master";
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath(db), Pooling = false, DefaultTimeout = 60 }.ToString());
        c.Open();
        Functions.RegisterCollation(c);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=60000; PRAGMA recursive_triggers=ON;";
        cmd.ExecuteNonQuery();
        return c;
    }

    public void CreateDatabase(string name)
    {
        if (DbExists(name) || name.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
        using var c = Open(name);
        Storage.EnsureDatabase(c, name);
    }

    public void DropDatabase(string name)
    {
        if (!File.Exists(DbPath(name)) || name.Equals("master", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.", 11);
        lock (_sessions) foreach (var s in _sessions) s.ForgetDatabase(name);
        SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(DbPath(name) + suffix);
    }

    /// <summary>Schema version of a database; sessions reload their cached catalog when it changes.</summary>
    public int SchemaVersion(string db) { lock (_dbVersions) return _dbVersions.TryGetValue(db, out var v) ? v : 0; }
    public void BumpSchema(string db) { lock (_dbVersions) _dbVersions[db] = SchemaVersion(db) + 1; }
}

/// <summary>The stand-in's own bookkeeping tables inside each SQLite file.</summary>
public static class Storage
{
    public static readonly (int Id, string Name)[] FixedRoles =
    {
        (0, "public"), (16384, "db_owner"), (16385, "db_accessadmin"), (16386, "db_securityadmin"), (16387, "db_ddladmin"),
        (16389, "db_backupoperator"), (16390, "db_datareader"), (16391, "db_datawriter"), (16392, "db_denydatareader"), (16393, "db_denydatawriter"),
    };

    public static void Exec(SqliteConnection c, string sql, params (string, object?)[] ps)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public static List<object?[]> Query(SqliteConnection c, string sql, params (string, object?)[] ps)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var rows = new List<object?[]>();
        while (r.Read())
        {
            var row = new object?[r.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    public static void EnsureDatabase(SqliteConnection c, string name)
    {
        Exec(c, @"CREATE TABLE IF NOT EXISTS __tsql_objects (object_id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL COLLATE TSQL_CI,
                  type TEXT NOT NULL, parent TEXT COLLATE TSQL_CI, definition TEXT, created TEXT);
                  CREATE TABLE IF NOT EXISTS __tsql_principals (principal_id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE TSQL_CI, type TEXT, login TEXT COLLATE TSQL_CI);
                  CREATE TABLE IF NOT EXISTS __tsql_role_members (role_id INTEGER, member_id INTEGER, PRIMARY KEY (role_id, member_id));
                  CREATE TABLE IF NOT EXISTS __tsql_grants (id INTEGER PRIMARY KEY, principal TEXT, text TEXT);
                  CREATE TABLE IF NOT EXISTS __tsql_info (key TEXT PRIMARY KEY, value TEXT);");
        Exec(c, "INSERT OR IGNORE INTO __tsql_info VALUES ('name', $n)", ("$n", name));
        Exec(c, "INSERT OR IGNORE INTO sqlite_sequence (name, seq) SELECT '__tsql_objects', 100000 WHERE NOT EXISTS (SELECT 1 FROM sqlite_sequence WHERE name = '__tsql_objects')");
        Exec(c, "INSERT OR IGNORE INTO __tsql_principals VALUES (1, 'dbo', 'S', 'sa'), (2, 'guest', 'S', NULL), (3, 'INFORMATION_SCHEMA', 'S', NULL), (4, 'sys', 'S', NULL)");
        foreach (var (id, n) in FixedRoles) Exec(c, "INSERT OR IGNORE INTO __tsql_principals VALUES ($i, $n, 'R', NULL)", ("$i", id), ("$n", n));
        Exec(c, "INSERT OR IGNORE INTO __tsql_role_members VALUES (16384, 1)");
    }

    public static void EnsureMaster(SqliteConnection c)
    {
        EnsureDatabase(c, "master");
        Exec(c, "CREATE TABLE IF NOT EXISTS __tsql_logins (name TEXT PRIMARY KEY COLLATE TSQL_CI, password TEXT, sysadmin INTEGER, principal_id INTEGER, created TEXT)");
        Exec(c, "INSERT OR IGNORE INTO __tsql_logins VALUES ('sa', NULL, 1, 1, $d)", ("$d", DateTime.Now.ToString(Conv.DtFormat)));
    }

    /// <summary>The name as it was written in CREATE DATABASE (files are named in lower case).</summary>
    public static string DisplayName(SqlServer srv, string fileName)
    {
        try
        {
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = srv.DbPath(fileName), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            c.Open();
            var r = Query(c, "SELECT value FROM __tsql_info WHERE key = 'name'");
            return r.Count > 0 ? (string)r[0][0]! : fileName;
        }
        catch { return fileName; }
    }
}

/// <summary>The schema of one database as the stand-in keeps it: T-SQL table definitions, indexes, procedures, views.</summary>
public sealed class Catalog
{
    public int Version;
    public readonly Dictionary<string, (int Id, TableDef Def)> Tables = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (int Id, IndexDef Def)> Indexes = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (int Id, string Text)> Procs = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (int Id, string Text)> Views = new(StringComparer.OrdinalIgnoreCase);

    public static Catalog Load(SqliteConnection c, int version)
    {
        var cat = new Catalog { Version = version };
        foreach (var r in Storage.Query(c, "SELECT object_id, name, type, definition FROM __tsql_objects"))
        {
            int id = (int)(long)r[0]!; string name = (string)r[1]!, def = (string)(r[3] ?? "");
            switch ((string)r[2]!)
            {
                case "U": cat.Tables[name] = (id, JsonSerializer.Deserialize<TableDef>(def)!); break;
                case "IX": cat.Indexes[name] = (id, JsonSerializer.Deserialize<IndexDef>(def)!); break;
                case "P": cat.Procs[name] = (id, def); break;
                case "V": cat.Views[name] = (id, def); break;
            }
        }
        return cat;
    }

    public int? ObjectId(string name)
    {
        if (Tables.TryGetValue(name, out var t)) return t.Id;
        if (Procs.TryGetValue(name, out var p)) return p.Id;
        if (Views.TryGetValue(name, out var v)) return v.Id;
        if (Indexes.TryGetValue(name, out var i)) return i.Id;
        foreach (var tb in Tables.Values)
        {
            // Primary and foreign key constraints get an id computed from their table's id (table
            // 100001 gives 800009 for its primary key and 800010 for any foreign key), whereas in
            // SQL Server each constraint has its own object_id in sys.objects.
            if (string.Equals(tb.Def.PkName, name, StringComparison.OrdinalIgnoreCase)) return tb.Id * 8 + 1;
            if (tb.Def.Fks.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return tb.Id * 8 + 2;
        }
        return null;
    }

    public string? ObjectType(string name) => Tables.ContainsKey(name) ? "U" : Procs.ContainsKey(name) ? "P" : Views.ContainsKey(name) ? "V" : null;
}
