// Stand-in for SQL Server, used because no SQL Server can be had here.
// One client connection: PRELOGIN, LOGIN7, then SQL batches, RPCs, transaction manager requests
// and bulk loads, answered with TDS token streams.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>Receives what statements produce and turns it into TDS tokens.</summary>
public interface IResultSink
{
    void ResultSet(List<ColumnInfo> cols, List<object?[]>? rows);
    void Done(int curCmd, long? count, bool inProc);
    void Info(int number, string msg);
    void EnvChange(Action<TdsWriter> write);
}

public sealed class Session : IResultSink
{
    readonly SqlServer _srv;
    readonly TcpClient _client;
    NetworkStream _ns = null!;
    int _packetSize = 4096;
    readonly TdsWriter _out = new();
    (int status, int curCmd, long count, byte token)? _pendingDone;
    readonly Dictionary<string, SqliteConnection> _conns = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Catalog> _cats = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _tranConns = new(StringComparer.OrdinalIgnoreCase);
    (string Table, List<string> Cols)? _pendingBulk;
    static long _nextTranId = 1;

    public SqlServer Server => _srv;
    public int Spid { get; }
    public string Login { get; private set; } = "";
    public bool IsSysAdmin { get; private set; }
    public string Db { get; private set; } = "master";
    string _loginDb = "master";
    public bool NoCount, FmtOnly, XactAbort;
    public readonly HashSet<string> IdentityInsert = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, TableDef> TempTables = new(StringComparer.OrdinalIgnoreCase);
    public int TranCount { get; private set; }
    long _tranId;
    public object? ScopeIdentity;
    public long RowCount;
    public int LastError;

    public Session(SqlServer srv, TcpClient client, int spid) { _srv = srv; _client = client; Spid = spid; }

    public void Close() { try { _client.Close(); } catch { } }

    public void ForgetDatabase(string db)
    {
        lock (_conns) if (_conns.Remove(db, out var c)) { try { c.Dispose(); } catch { } }
    }

    void Log(string s) => _srv.Log($"[{Spid}] {s}");

    // ---------------------------------------------------------------- main loop
    public void Run()
    {
        try
        {
            _ns = _client.GetStream();
            if (!Handshake()) return;
            while (true)
            {
                var msg = Tds.ReadMessage(_ns);
                if (msg == null) break;
                var (type, status, data) = msg.Value;
                if ((status & 0x18) != 0) ResetConnection((status & 0x10) == 0);
                Handle(type, data);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (Exception e) { Log("session failed: " + e); }
        finally
        {
            try { if (TranCount > 0) EndTran(false); } catch { }
            lock (_conns) { foreach (var c in _conns.Values) try { c.Dispose(); } catch { } _conns.Clear(); }
            Close();
            Log("disconnected");
        }
    }

    void Send(byte type = Tds.Reply)
    {
        FlushDone(final: true);
        Tds.WriteMessage(_ns, type, _out.ToArray(), _packetSize);
        _out.Clear();
    }

    void Handle(byte type, byte[] data)
    {
        _pendingDone = null;
        bool rpc = false;
        try
        {
            switch (type)
            {
                case Tds.SqlBatch:
                    {
                        var r = new TdsReader(data); r.SkipAllHeaders();
                        var sql = Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos);
                        Log("BATCH: " + sql.Trim());
                        if (TryInsertBulk(sql)) break;
                        new Executor(this, this).RunBatch(sql, null, depth: 0);
                        break;
                    }
                case Tds.Rpc: rpc = true; HandleRpc(data); break;
                case Tds.TransMgr: HandleTransMgr(data); break;
                case Tds.BulkLoad: HandleBulkLoad(data); break;
                case Tds.Attention: _out.Clear(); _pendingDone = null; _out.Done(0xFD, 0x20, 0, 0); break;
                default: throw new SqlError(4002, $"The incoming tabular data stream (TDS) protocol stream is incorrect (packet type {type}).", 16);
            }
        }
        catch (SqlError e) { Error(e, rpc); }
        catch (Exception e) { Log("internal error: " + e); Error(new SqlError(50000, "SQL Server stand-in internal error: " + e.Message), rpc); }
        Send();
    }

    public void Error(SqlError e, bool rpc = false)
    {
        LastError = e.Number;
        Log($"ERROR {e.Number}: {e.Message}");
        FlushDone(final: false);
        _out.Message(true, e.Number, e.State, e.Class, e.Message, _srv.ServerName, "", 1);
        _pendingDone = (0x02, 0, 0, rpc ? (byte)0xFE : (byte)0xFD);
    }

    // ---------------------------------------------------------------- IResultSink
    void FlushDone(bool final)
    {
        if (_pendingDone is { } d) _out.Done(d.token, d.status | (final ? 0 : 1), d.curCmd, d.count);
        else if (final) _out.Done(0xFD, 0, 0, 0);
        _pendingDone = null;
    }

    public void ResultSet(List<ColumnInfo> cols, List<object?[]>? rows)
    {
        // Built apart first, so a value that cannot be encoded leaves no half-written result set.
        var w = new TdsWriter();
        w.ColMetadata(cols);
        foreach (var row in rows ?? new())
        {
            w.U8(0xD1);
            for (int i = 0; i < cols.Count; i++)
            {
                try { w.Value(cols[i].Type, row[i]); }
                catch (Exception e) when (e is not SqlError) { throw new SqlError(8114, $"Error converting data type to {cols[i].Type} for column '{cols[i].Name}': {e.Message}"); }
            }
        }
        FlushDone(final: false);
        _out.Bytes(w.ToArray());
    }

    public void Done(int curCmd, long? count, bool inProc)
    {
        FlushDone(final: false);
        _pendingDone = (count.HasValue ? 0x10 : 0, curCmd, count ?? 0, inProc ? (byte)0xFF : (byte)0xFD);
    }

    public void DoneProc(int returnStatus, List<(string Name, SqlType Type, object? Value)> outputs)
    {
        FlushDone(final: false);
        _out.ReturnStatus(returnStatus);
        int ord = 0;
        foreach (var (name, type, value) in outputs)
        {
            _out.U8(0xAC); _out.U16(ord++); _out.BVarChar(name); _out.U8(1); _out.I32(0); _out.U16(0x09);
            _out.TypeInfo(type);
            _out.Value(type, value);
        }
        _pendingDone = (0, 0, 0, 0xFE);
    }

    public void Info(int number, string msg)
    {
        FlushDone(final: false);
        _out.Message(false, number, 1, 0, msg, _srv.ServerName, "", 1);
    }

    public void EnvChange(Action<TdsWriter> write) { FlushDone(final: false); write(_out); }

    // ---------------------------------------------------------------- login
    bool Handshake()
    {
        var pre = Tds.ReadMessage(_ns);
        if (pre == null || pre.Value.type != Tds.PreLogin) return false;
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
        var opts = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }),
        };
        var w = new TdsWriter();
        int off = opts.Length * 5 + 1;
        foreach (var (tok, d) in opts) { w.U8(tok); w.U8(off >> 8); w.U8(off); w.U8(d.Length >> 8); w.U8(d.Length); off += d.Length; }
        w.U8(0xFF);
        foreach (var (_, d) in opts) w.Bytes(d);
        Tds.WriteMessage(_ns, Tds.Reply, w.ToArray(), _packetSize);

        var login = Tds.ReadMessage(_ns);
        if (login == null) return false;
        if (login.Value.type != Tds.Login7)
        {
            Log("client wants TLS or sent an unknown login; the stand-in does not support encryption");
            return false;
        }
        var b = login.Value.data;
        var r = new TdsReader(b);
        r.Pos = 8; int packetSize = r.I32();
        string Field(int at, bool password = false)
        {
            var fr = new TdsReader(b, at);
            int ib = fr.U16(), cch = fr.U16();
            if (cch == 0) return "";
            var raw = b.AsSpan(ib, cch * 2).ToArray();
            if (password) for (int i = 0; i < raw.Length; i++) { int x = raw[i] ^ 0xA5; raw[i] = (byte)((x >> 4) | ((x & 0x0F) << 4)); }
            return Encoding.Unicode.GetString(raw);
        }
        string user = Field(40), pwd = Field(44, true), app = Field(48), db = Field(68);
        Log($"LOGIN user={user} database={db} app={app}");
        try
        {
            Authenticate(user, pwd);
            if (db == "") db = "master";
            if (!_srv.DbExists(db))
                throw new SqlError(4060, $"Cannot open database \"{db}\" requested by the login. The login failed.", 11);
            db = CanonicalDb(db);
            CheckDbAccess(db, 4060, $"Cannot open database \"{db}\" requested by the login. The login failed.");
        }
        catch (SqlError e)
        {
            Log($"LOGIN FAILED {e.Number}: {e.Message}");
            _out.Message(true, e.Number, 1, e.Class, e.Message, _srv.ServerName, "", 1);
            if (e.Number != 18456) _out.Message(true, 18456, 1, 14, $"Login failed for user '{user}'.", _srv.ServerName, "", 1);
            _out.Done(0xFD, 0x02, 0, 0);
            Tds.WriteMessage(_ns, Tds.Reply, _out.ToArray(), _packetSize);
            return false;
        }
        Login = user; Db = _loginDb = db;
        _out.EnvString(1, db, "master");
        _out.Message(false, 5701, 2, 0, $"Changed database context to '{db}'.", _srv.ServerName, "", 1);
        _out.EnvBytes(7, Tds.Collation, Array.Empty<byte>());
        _out.EnvString(2, "us_english", "");
        _out.Message(false, 5703, 1, 0, "Changed language setting to us_english.", _srv.ServerName, "", 1);
        _out.LoginAck("Microsoft SQL Server");
        int size = packetSize is >= 512 and <= 32767 ? packetSize : 4096;
        _out.EnvString(4, size.ToString(), _packetSize.ToString());
        _out.Done(0xFD, 0, 0, 0);
        Tds.WriteMessage(_ns, Tds.Reply, _out.ToArray(), _packetSize);
        _out.Clear();
        _packetSize = size;
        return true;
    }

    /// <summary>
    /// Login passwords are kept as an unsalted SHA-256 hex string with a fixed prefix. The stored
    /// values do not match what SQL Server would hold for the same password.
    /// </summary>
    public static string HashPassword(string p) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("standin:" + p)));

    void Authenticate(string user, string pwd)
    {
        var fail = new SqlError(18456, $"Login failed for user '{user}'.", 14);
        if (user.Equals(_srv.AdminLogin, StringComparison.OrdinalIgnoreCase))
        {
            if (pwd != _srv.AdminPassword) throw fail;
            IsSysAdmin = true;
            return;
        }
        using var c = _srv.Open("master");
        var rows = Storage.Query(c, "SELECT password, sysadmin FROM __tsql_logins WHERE name = $n", ("$n", user));
        if (rows.Count == 0 || (string?)rows[0][0] != HashPassword(pwd)) throw fail;
        IsSysAdmin = (long)rows[0][1]! != 0;
    }

    public string CanonicalDb(string db) =>
        _srv.Databases().FirstOrDefault(d => d.Equals(db, StringComparison.OrdinalIgnoreCase)) ?? db;

    /// <summary>A login that is not sysadmin needs a user in the database (except master).</summary>
    public void CheckDbAccess(string db, int number, string msg)
    {
        if (IsSysAdmin || db.Equals("master", StringComparison.OrdinalIgnoreCase) || db.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) return;
        using var c = _srv.Open(db);
        if (Storage.Query(c, "SELECT 1 FROM __tsql_principals WHERE login = $l", ("$l", Login)).Count == 0)
            throw new SqlError(number, msg, 14);
    }

    void ResetConnection(bool rollback)
    {
        if (rollback && TranCount > 0) EndTran(false);
        Db = _loginDb; NoCount = false; FmtOnly = false; XactAbort = false;
        IdentityInsert.Clear();
        foreach (var t in TempTables.Keys.ToList()) DropTemp(t);
        ScopeIdentity = null; RowCount = 0;
    }

    public void DropTemp(string name)
    {
        if (!TempTables.Remove(name)) return;
        try { Storage.Exec(Conn(), $"DROP TABLE IF EXISTS temp.{Translator.Q(name)}"); } catch { }
    }

    public void UseDatabase(string db)
    {
        if (!_srv.DbExists(db)) throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        db = CanonicalDb(db);
        CheckDbAccess(db, 916, $"The server principal \"{Login}\" is not able to access the database \"{db}\" under the current security context.");
        var old = Db;
        Db = db;
        EnvChange(w => w.EnvString(1, db, old));
        Info(5701, $"Changed database context to '{db}'.");
    }

    // ---------------------------------------------------------------- storage access
    public SqliteConnection Conn(string? db = null)
    {
        db ??= Db;
        // tempdb has no storage of its own in this stub and is mapped onto the master database's
        // SQLite file, unlike SQL Server, where tempdb is a separate database whose objects are
        // gone after a restart.
        if (db.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) db = "master";
        SqliteConnection c;
        lock (_conns)
        {
            if (!_conns.TryGetValue(db, out c!))
            {
                if (!_srv.DbExists(db)) throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
                c = _srv.Open(db);
                Functions.Register(c, this);
                _conns[db] = c;
            }
        }
        // Inside a transaction, each database it touches gets a SQLite BEGIN IMMEDIATE, which
        // takes the write lock for the whole database file. Writers in other sessions therefore
        // wait on the whole database, unlike SQL Server, which locks rows and pages.
        if (TranCount > 0 && _tranConns.Add(db)) Storage.Exec(c, "BEGIN IMMEDIATE");
        return c;
    }

    public Catalog Cat(string? db = null)
    {
        db ??= Db;
        if (db.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) db = "master";
        int v = _srv.SchemaVersion(db);
        if (_cats.TryGetValue(db, out var cat) && cat.Version == v) return cat;
        cat = Catalog.Load(Conn(db), v);
        _cats[db] = cat;
        return cat;
    }

    public void SchemaChanged(string? db = null) { _srv.BumpSchema(db ?? Db); }

    // ---------------------------------------------------------------- transactions
    public void BeginTran()
    {
        if (TranCount++ > 0) return;
        _tranId = Interlocked.Increment(ref _nextTranId);
        Conn();
        var id = BitConverter.GetBytes(_tranId);
        EnvChange(w => w.EnvBytes(8, id, Array.Empty<byte>()));
        Log("BEGIN TRANSACTION");
    }

    public void EndTran(bool commit, string? savepoint = null)
    {
        if (TranCount == 0)
            throw commit ? new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.")
                         : new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        // A rollback that names something other than a known savepoint falls through and rolls
        // back the whole transaction. SQL Server accepts only a savepoint or the outer
        // transaction's name and raises error 6401 for any other name.
        if (!commit && savepoint != null && _savepoints.Contains(savepoint))
        {
            foreach (var db in _tranConns) Storage.Exec(Conn(db), $"ROLLBACK TO {Translator.Q(savepoint)}");
            foreach (var db in _tranConns) SchemaChanged(db);
            Log("ROLLBACK TO SAVEPOINT " + savepoint);
            return;
        }
        if (commit && --TranCount > 0) return;
        TranCount = 0;
        var dbs = _tranConns.ToList();
        _tranConns.Clear();
        _savepoints.Clear();
        foreach (var db in dbs)
        {
            try { Storage.Exec(Conn(db), commit ? "COMMIT" : "ROLLBACK"); }
            catch (SqliteException e) when (!commit) { Log("rollback: " + e.Message); }
            SchemaChanged(db);
        }
        var id = BitConverter.GetBytes(_tranId);
        EnvChange(w => w.EnvBytes(commit ? 9 : 10, Array.Empty<byte>(), id));
        Log(commit ? "COMMIT" : "ROLLBACK");
    }

    readonly HashSet<string> _savepoints = new(StringComparer.OrdinalIgnoreCase);
    public void SaveTran(string name)
    {
        if (TranCount == 0) throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
        _savepoints.Add(name);
        foreach (var db in _tranConns) Storage.Exec(Conn(db), $"SAVEPOINT {Translator.Q(name)}");
    }

    void HandleTransMgr(byte[] data)
    {
        var r = new TdsReader(data); r.SkipAllHeaders();
        int req = r.U16();
        switch (req)
        {
            // The isolation-level byte of the begin request is read and dropped, and any
            // transaction name after it is not read. SQL Server starts the new transaction at the
            // isolation level the client asked for.
            case 5: r.U8(); BeginTran(); break;
            case 7: { string name = r.End ? "" : r.BVarChar(); int flags = r.End ? 0 : r.U8(); EndTran(true); if ((flags & 1) != 0) { r.U8(); BeginTran(); } break; }
            case 8: { string name = r.End ? "" : r.BVarChar(); int flags = r.End ? 0 : r.U8(); EndTran(false, name == "" ? null : name); if ((flags & 1) != 0) { r.U8(); BeginTran(); } break; }
            case 9: SaveTran(r.BVarChar()); break;
            // Requests for a DTC address, for propagating a transaction and for promoting one are
            // refused here with error 40000, whereas SQL Server serves them.
            default: throw new SqlError(40000, $"Transaction manager request {req} is not supported by the SQL Server stand-in.");
        }
        Done(0, null, false);
    }

    // ---------------------------------------------------------------- RPC
    void HandleRpc(byte[] data)
    {
        var r = new TdsReader(data); r.SkipAllHeaders();
        while (!r.End)
        {
            int nameLen = r.U16();
            string proc;
            if (nameLen == 0xFFFF)
            {
                int id = r.U16();
                proc = id switch { 10 => "sp_executesql", 13 => "sp_prepexec", 12 => "sp_execute", 11 => "sp_prepare", 15 => "sp_unprepare", _ => $"proc#{id}" };
            }
            else proc = r.Chars(nameLen);
            r.U16();
            var args = new List<(string Name, TypeInfo Ti, object? Value, bool Output)>();
            while (!r.End)
            {
                int peek = data[r.Pos];
                if (peek is 0xFF or 0x80 or 0xFE && args.Count >= 0 && IsBatchSeparator(data, r.Pos)) { r.Pos++; break; }
                string name = r.BVarChar();
                int status = r.U8();
                var ti = r.ReadTypeInfo();
                var v = r.ReadValue(ti);
                args.Add((name, ti, v, (status & 1) != 0));
            }
            Log($"RPC {proc}: " + string.Join(", ", args.Select(a => $"{a.Name}={Show(a.Value)}")));
            new Executor(this, this).RunRpc(proc, args);
        }
    }

    static bool IsBatchSeparator(byte[] d, int pos) => d[pos] is 0xFF or 0x80;

    public static string Show(object? v)
    {
        var s = v == null ? "NULL" : v is string str ? "'" + str + "'" : v is byte[] b ? "0x" + Convert.ToHexString(b) : Conv.ToText(v);
        return s.Length > 2000 ? s[..2000] + "..." : s;
    }

    // ---------------------------------------------------------------- bulk copy
    static readonly Regex InsertBulk = new(@"^\s*insert\s+bulk\s+(?<t>.+?)\s*\((?<c>.*)\)\s*(with\s*\((?<o>[^)]*)\))?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    bool TryInsertBulk(string sql)
    {
        var m = InsertBulk.Match(sql);
        if (!m.Success) return false;
        var table = new Parser(m.Groups["t"].Value).ParseMultiName()[^1];
        var cols = new List<string>();
        foreach (Match c in Regex.Matches(m.Groups["c"].Value, @"(\[(?:[^\]]|\]\])*\]|""[^""]*""|\w+)\s+[^,(]+(\([^)]*\))?(\s+COLLATE\s+\w+)?"))
            cols.Add(c.Groups[1].Value.Trim('[', ']', '"').Replace("]]", "]"));
        if (Cat().Tables.ContainsKey(table) == false) throw new SqlError(208, $"Invalid object name '{table}'.");
        // Options in the WITH clause, such as TABLOCK, KEEP_NULLS or FIRE_TRIGGERS, are matched by
        // the pattern but never kept. SQL Server applies them to the load that follows.
        _pendingBulk = (table, cols);
        Done(0, null, false);
        return true;
    }

    void HandleBulkLoad(byte[] data)
    {
        if (_pendingBulk is not { } bulk) throw new SqlError(4022, "Bulk load data was expected but not sent.");
        _pendingBulk = null;
        var r = new TdsReader(data);
        if (r.U8() != 0x81) throw new SqlError(4022, "Bulk load: COLMETADATA expected.");
        int n = r.U16();
        var tis = new List<TypeInfo>();
        var names = new List<string>();
        for (int i = 0; i < n; i++)
        {
            r.I32(); r.U16();
            var ti = r.ReadTypeInfo();
            tis.Add(ti);
            names.Add(r.BVarChar());
        }
        var def = Cat().Tables[bulk.Table].Def;
        var colDefs = names.Select(nm => def.Col(nm) ?? throw new SqlError(4819, $"Cannot bulk load. Column '{nm}' does not exist.")).ToList();
        var conn = Conn();
        using var cmd = conn.CreateCommand();
        // Each row is written with its own parameterised INSERT. Identity, defaults, triggers and
        // constraints then behave as they do for that INSERT in SQLite, not by SQL Server's
        // bulk-load rules.
        cmd.CommandText = $"INSERT INTO {Translator.Q(def.Name)} ({string.Join(", ", colDefs.Select(c => Translator.Q(c.Name)))}) VALUES ({string.Join(", ", colDefs.Select((c, i) => "$b" + i))})";
        var ps = colDefs.Select((c, i) => cmd.Parameters.Add(new SqliteParameter("$b" + i, null))).ToList();
        Log("BULK LOAD into " + def.Name + ": " + cmd.CommandText);
        long count = 0;
        while (!r.End)
        {
            byte tok = r.U8();
            if (tok == 0xFD) break;
            if (tok != 0xD1) throw new SqlError(4022, $"Bulk load: unexpected token 0x{tok:X2}.");
            for (int i = 0; i < n; i++)
            {
                var v = Conv.To(r.ReadValue(tis[i]), colDefs[i].SqlType);
                if (v is string s && colDefs[i].SqlType is { IsString: true, Length: > 0 } st && s.Length > st.Length)
                    throw new SqlError(4815, $"Received an invalid column length from the bcp client for colid {i + 1}.");
                ps[i].Value = v ?? DBNull.Value;
            }
            try { cmd.ExecuteNonQuery(); }
            catch (SqliteException e) { throw Executor.MapSqliteError(e, this, def.Name); }
            count++;
        }
        Log($"BULK LOAD: {count} rows");
        RowCount = count;
        Done(0xC3, count, false);
    }
}
