// Stand-in for SQL Server, used because no SQL Server can be had here.
// Runs T-SQL statements: control flow, variables, procedures and dynamic SQL in C#; queries,
// DML and DDL as SQLite statements built by the Translator. Every SQLite statement is logged.
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class Var
{
    public SqlType Type = SqlType.Int;
    public object? Value;
    public TableDef? Table;
}

public sealed class Executor
{
    sealed class ReturnSignal : Exception { public long Value; }
    sealed class Frame { public Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase); public int Depth; public List<string> TableVars = new(); }

    public readonly Session S;
    readonly IResultSink _sink;
    Frame _f = new();
    bool _rpc;
    public SqlError? CaughtError;
    static readonly Dictionary<string, CreateProcStmt> ProcCache = new();
    static int _tableVarSeq;

    public Executor(Session s, IResultSink sink) { S = s; _sink = sink; }

    void Log(string text) => S.Server.Log($"[{S.Spid}]   {text}");
    bool InProc => _f.Depth > 0 || _rpc;
    void Done(int curCmd, long count) => _sink.Done(curCmd, S.NoCount ? null : count, InProc);

    // ---------------------------------------------------------------- entry points
    public void RunBatch(string sql, Dictionary<string, Var>? vars, int depth)
    {
        var stmts = new Parser(sql).ParseBatch();
        var saved = _f;
        _f = new Frame { Vars = vars ?? new(StringComparer.OrdinalIgnoreCase), Depth = depth };
        // A SqlError not caught by a TRY block ends the whole batch here. SQL Server goes on with
        // the next statement after statement-level errors, such as a key violation, unless
        // XACT_ABORT is ON.
        try { RunList(stmts); }
        catch (ReturnSignal) { }
        finally { DropTableVars(); _f = saved; }
    }

    public void RunRpc(string proc, List<(string Name, TypeInfo Ti, object? Value, bool Output)> args)
    {
        _rpc = true;
        var outputs = new List<(string, SqlType, object?)>();
        int status = 0;
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var stmt = Conv.ToText(args.Count > 0 ? args[0].Value : "");
            var decls = args.Count > 1 && (args[1].Name == "" || args[1].Name.Equals("@params", StringComparison.OrdinalIgnoreCase)) && args[1].Value is string d
                ? new Parser(d).ParseParamDecls() : new List<ProcParam>();
            var vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
            var rest = args.Skip(decls.Count > 0 || args.Count > 1 && args[1].Name == "" ? 2 : 1).ToList();
            for (int i = 0; i < rest.Count; i++)
            {
                var a = rest[i];
                var decl = decls.FirstOrDefault(p => p.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)) ?? (a.Name == "" && i < decls.Count ? decls[i] : null);
                string name = decl?.Name ?? a.Name;
                var type = decl?.Type ?? a.Ti.Type;
                vars[name] = new Var { Type = type, Value = Conv.To(a.Value, type) };
            }
            foreach (var p in decls) if (!vars.ContainsKey(p.Name))
                    vars[p.Name] = p.Default != null ? new Var { Type = p.Type, Value = Conv.To(Eval(p.Default), p.Type) }
                        : throw new SqlError(8178, $"The parameterized query '({string.Join(",", decls.Select(x => x.Name + " " + x.Type))})' expects the parameter '{p.Name}', which was not supplied.");
            RunBatch(stmt, vars, 1);
            foreach (var a in rest.Where(a => a.Output)) outputs.Add((a.Name, vars[a.Name].Type, vars[a.Name].Value));
        }
        else
        {
            var list = args.Select(a => new ExecArgValue(a.Name == "" ? null : a.Name, a.Value, a.Ti.Type, a.Output)).ToList();
            status = ExecProc(new Parser(proc).ParseMultiName(), list);
            foreach (var a in list.Where(a => a.Output)) outputs.Add((a.Name ?? "", a.Type, a.Value));
        }
        S.DoneProc(status, outputs);
    }

    public sealed class ExecArgValue
    {
        public string? Name; public object? Value; public SqlType Type; public bool Output;
        public ExecArgValue(string? n, object? v, SqlType t, bool o) { Name = n; Value = v; Type = t; Output = o; }
    }

    // ---------------------------------------------------------------- variables
    public Var GetVar(string name) =>
        _f.Vars.TryGetValue(name, out var v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);

    public TableDef TableVar(string name)
    {
        if (name.StartsWith('@'))
            return _f.Vars.TryGetValue(name, out var v) && v.Table != null ? v.Table : throw new SqlError(1087, $"Must declare the table variable \"{name}\".", 15);
        return S.TempTables.TryGetValue(name, out var t) ? t : throw new SqlError(208, $"Invalid object name '{name}'.");
    }

    public string TempName(string name) => name.StartsWith('@') ? TableVar(name).Name : name;

    public (object?, SqlType) SystemVar(string name) => name.ToUpperInvariant() switch
    {
        "@@ROWCOUNT" => (S.RowCount, SqlType.Int),
        "@@IDENTITY" => (S.ScopeIdentity, SqlType.Decimal38),
        "@@TRANCOUNT" => ((long)S.TranCount, SqlType.Int),
        "@@ERROR" => ((long)(CaughtError?.Number ?? 0), SqlType.Int),
        "@@SPID" => ((long)S.Spid, new SqlType("smallint")),
        "@@VERSION" => ("Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64) -- stand-in over SQLite", new SqlType("nvarchar", 300)),
        "@@SERVERNAME" => (S.Server.ServerName, SqlType.Sysname),
        "@@LANGUAGE" => ("us_english", SqlType.Sysname),
        _ => throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15),
    };

    // ---------------------------------------------------------------- SQLite access
    public List<object?[]> Query(string sql, Dictionary<string, object?> ps, out List<string> names, string? table = null)
    {
        Log("SQLITE: " + sql + ShowParams(ps));
        using var cmd = S.Conn().CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        var rows = new List<object?[]>();
        try
        {
            using var r = cmd.ExecuteReader();
            names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
            while (r.Read())
            {
                var row = new object?[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(row);
            }
        }
        catch (SqliteException e) { throw MapSqliteError(e, S, table, sql); }
        return rows;
    }

    public int NonQuery(string sql, Dictionary<string, object?>? ps = null, string? table = null)
    {
        Log("SQLITE: " + sql + (ps == null ? "" : ShowParams(ps)));
        using var cmd = S.Conn().CreateCommand();
        cmd.CommandText = sql;
        if (ps != null) foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        try { return cmd.ExecuteNonQuery(); }
        catch (SqliteException e) { throw MapSqliteError(e, S, table, sql); }
    }

    static string ShowParams(Dictionary<string, object?> ps) => ps.Count == 0 ? "" : "  [" + string.Join(", ", ps.Select(p => p.Key + "=" + Session.Show(p.Value))) + "]";

    /// <summary>Turns a SQLite error into the SQL Server error a client would get.</summary>
    public static SqlError MapSqliteError(SqliteException e, Session s, string? table, string? sql = null)
    {
        var m = Regex.Match(e.Message, @"TSQL:(\d+):(\d+):(.*?)'?\.?$", RegexOptions.Singleline);
        if (m.Success) return new SqlError(int.Parse(m.Groups[1].Value), m.Groups[3].Value.TrimEnd('\'') + (m.Groups[3].Value.EndsWith('.') ? "" : "."), (byte)int.Parse(m.Groups[2].Value));
        string stmt = sql == null ? "INSERT" : Regex.Match(sql.TrimStart(), @"^\w+").Value.ToUpperInvariant();
        if (stmt is "WITH" or "SELECT") stmt = "INSERT";
        if (e.SqliteErrorCode == 19)
        {
            var cm = Regex.Match(e.Message, @"constraint failed: (.*?)'?\.?$");
            var cols = cm.Success ? cm.Groups[1].Value.Split(',').Select(x => x.Trim()).ToList() : new List<string>();
            string tbl = cols.Count > 0 && cols[0].Contains('.') ? cols[0][..cols[0].IndexOf('.')] : table ?? "?";
            var colNames = cols.Select(x => x.Contains('.') ? x[(x.IndexOf('.') + 1)..] : x).ToList();
            var cat = s.Cat();
            cat.Tables.TryGetValue(tbl, out var t);
            switch (e.SqliteExtendedErrorCode)
            {
                case 1555: case 2067:
                    if (t.Def != null && t.Def.Pk.SequenceEqual(colNames, StringComparer.OrdinalIgnoreCase))
                        return new SqlError(2627, $"Violation of PRIMARY KEY constraint '{t.Def.PkName}'. Cannot insert duplicate key in object 'dbo.{tbl}'.", 14);
                    var uq = t.Def?.Uniques.FirstOrDefault(u => u.Cols.SequenceEqual(colNames, StringComparer.OrdinalIgnoreCase));
                    if (uq != null) return new SqlError(2627, $"Violation of UNIQUE KEY constraint '{uq.Name}'. Cannot insert duplicate key in object 'dbo.{tbl}'.", 14);
                    var ix = cat.Indexes.Values.FirstOrDefault(i => i.Def.Table.Equals(tbl, StringComparison.OrdinalIgnoreCase) && i.Def.Cols.SequenceEqual(colNames, StringComparer.OrdinalIgnoreCase));
                    return new SqlError(2601, $"Cannot insert duplicate key row in object 'dbo.{tbl}' with unique index '{ix.Def?.Name ?? "?"}'.", 14);
                case 1299:
                    return new SqlError(515, $"Cannot insert the value NULL into column '{colNames.FirstOrDefault()}', table '{s.Db}.dbo.{tbl}'; column does not allow nulls. {(stmt == "UPDATE" ? "UPDATE" : "INSERT")} fails.", 16, 2);
                case 787:
                    return new SqlError(547, stmt == "DELETE" || stmt == "DROP"
                        ? $"The {stmt} statement conflicted with the REFERENCE constraint. The conflict occurred in database \"{s.Db}\"."
                        : $"The {stmt} statement conflicted with the FOREIGN KEY constraint. The conflict occurred in database \"{s.Db}\".", 16, 0);
                default:
                    return new SqlError(547, $"The {stmt} statement conflicted with a constraint ({e.Message}).", 16, 0);
            }
        }
        if (e.SqliteErrorCode is 5 or 6) return new SqlError(1222, "Lock request time out period exceeded (the database is locked by another connection of the stand-in).");
        return new SqlError(50000, $"SQL Server stand-in: SQLite rejected the translated statement: {e.Message}" + (sql != null ? $" [{sql}]" : ""));
    }

    // ---------------------------------------------------------------- evaluation helpers
    public object? Eval(Expr e)
    {
        var tr = new Translator(this);
        var (sql, _) = tr.Expr(e, new Scope());
        if (e is Lit l) return l.Value;
        var rows = Query("SELECT " + sql, tr.Params, out _);
        return rows[0][0];
    }

    (object? Value, SqlType Type) EvalTyped(Expr e)
    {
        var tr = new Translator(this);
        var (sql, t) = tr.Expr(e, new Scope());
        if (e is Lit l) return (l.Value, t);
        return (Query("SELECT " + sql, tr.Params, out _)[0][0], t);
    }

    bool EvalCond(Expr e)
    {
        var tr = new Translator(this);
        var sql = tr.Cond(e, new Scope());
        return Conv.IsTrue(Query($"SELECT CASE WHEN {sql} THEN 1 ELSE 0 END", tr.Params, out _)[0][0]);
    }

    /// <summary>A one-row derived table holding given values, as a FROM item (for OUTPUT and MERGE).</summary>
    static SubSrc RowSource(string alias, List<ColumnInfo> cols, object?[] vals) => new()
    {
        Alias = alias,
        Q = new Select
        {
            Body = new SelectCore
            {
                Items = cols.Select((c, i) => new SelectItem
                {
                    Alias = c.Name,
                    E = new CastExpr { E = new Lit { Value = vals[i], Type = Conv.TypeOf(vals[i]) }, Type = c.Type == Translator.NullType ? Conv.TypeOf(vals[i]) : c.Type },
                }).ToList(),
            },
        },
    };

    static List<ColumnInfo> FinalizeCols(List<ColumnInfo> cols, List<object?[]> rows)
    {
        var res = new List<ColumnInfo>(cols.Count);
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            var t = c.Type;
            // SQL Server knows each result column's type before running. Here a column the
            // translator left untyped or variant gets a type guessed from the values returned: no
            // non-null values or all longs inside the int range give int, other all-long columns
            // give bigint, longs mixed with doubles give float, all byte arrays give
            // varbinary(max), and anything else gives nvarchar(max).
            if (t == Translator.NullType || t.IsVariant)
            {
                var vals = rows.Select(r => r[i]).Where(v => v != null).ToList();
                t = vals.Count == 0 ? SqlType.Int : vals.All(v => v is long) ? (vals.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? SqlType.Int : SqlType.BigInt)
                    : vals.All(v => v is long or double) ? SqlType.Float : vals.All(v => v is byte[]) ? SqlType.VarBinMax : SqlType.NVarMax;
            }
            else if (t.IsString && t.Length > 0 && rows.Any(r => r[i] is string s && s.Length > t.Length)) t = t with { Length = -1 };
            if (t.IsDate || t.Name == "uniqueidentifier" || t.IsExact && t.Name != "bit")
                foreach (var r in rows) r[i] = Conv.To(r[i], t);
            res.Add(c with { Type = t });
        }
        return res;
    }

    // ---------------------------------------------------------------- statements
    void RunList(List<Stmt> list)
    {
        foreach (var st in list) Exec(st);
    }

    void Exec(Stmt st)
    {
        switch (st)
        {
            case SelectStmt s: ExecSelect(s); break;
            case InsertStmt s: ExecInsert(s); break;
            case UpdateStmt s: ExecUpdate(s); break;
            case DeleteStmt s: ExecDelete(s); break;
            case MergeStmt s: ExecMerge(s); break;
            case DeclareStmt s:
                foreach (var (name, type, init, table) in s.Vars)
                {
                    if (table != null)
                    {
                        table.Name = $"{name}#{Interlocked.Increment(ref _tableVarSeq)}";
                        NonQuery(Ddl.CreateTable(this, table, temp: true));
                        _f.Vars[name] = new Var { Table = table };
                        _f.TableVars.Add(table.Name);
                    }
                    else _f.Vars[name] = new Var { Type = type!, Value = init == null ? null : Conv.To(Eval(init), type!) };
                }
                break;
            case SetVarStmt s: { var v = GetVar(s.Var); v.Value = Conv.To(Eval(s.E), v.Type); S.RowCount = 1; break; }
            case SetOptionStmt s:
                // Only these four options change anything. Any other Option value falls through
                // without effect, where SQL Server would apply it.
                switch (s.Option)
                {
                    case "NOCOUNT": S.NoCount = s.On; break;
                    case "FMTONLY": S.FmtOnly = s.On; break;
                    case "XACT_ABORT": S.XactAbort = s.On; break;
                    case "IDENTITY_INSERT":
                        {
                            var name = s.Table![^1];
                            if (!S.Cat().Tables.TryGetValue(name, out var t)) throw new SqlError(208, $"Invalid object name '{name}'.");
                            if (!t.Def.Columns.Any(c => c.Identity)) throw new SqlError(8106, $"Table '{name}' does not have the identity property. Cannot perform SET operation.");
                            // IDENTITY_INSERT can be ON for several tables of a session at once
                            // here. SQL Server allows it for one table at a time and raises error
                            // 8107 for a second one.
                            if (s.On) S.IdentityInsert.Add(name); else S.IdentityInsert.Remove(name);
                            break;
                        }
                }
                break;
            case IfStmt s:
                if (EvalCond(s.Cond)) Exec(s.Then);
                else if (s.Else != null) Exec(s.Else);
                break;
            case BlockStmt s: RunList(s.Body); break;
            case TryStmt s:
                try { RunList(s.Try); }
                catch (SqlError e)
                {
                    var prev = CaughtError; CaughtError = e;
                    Log($"caught error {e.Number}: {e.Message}");
                    try { RunList(s.Catch); } finally { CaughtError = prev; }
                }
                break;
            case ExecStmt s: ExecExec(s); break;
            case ReturnStmt s: throw new ReturnSignal { Value = s.E == null ? 0 : Convert.ToInt64(Conv.To(Eval(s.E), SqlType.Int) ?? 0L) };
            case PrintStmt s: _sink.Info(0, Conv.ToText(Eval(s.E))); break;
            case ThrowStmt s: Throw(s); break;
            case TranStmt s:
                switch (s.Kind)
                {
                    case "BEGIN": S.BeginTran(); break;
                    case "COMMIT": S.EndTran(true); break;
                    case "ROLLBACK": S.EndTran(false, s.Name); break;
                    case "SAVE": S.SaveTran(s.Name!); break;
                }
                break;
            case UseStmt s: S.UseDatabase(s.Db); break;
            case CreateDbStmt s:
                RequireSysAdmin();
                Log("CREATE DATABASE " + s.Name);
                S.Server.CreateDatabase(s.Name);
                break;
            case CreateTableStmt s: Ddl.CreateTableStmt(this, s); break;
            case CreateIndexStmt s: Ddl.CreateIndex(this, s.Def); break;
            case AlterTableStmt s: Ddl.AlterTable(this, s); break;
            case DropStmt s: Ddl.Drop(this, s); break;
            case CreateProcStmt s: Ddl.CreateProc(this, s); break;
            case LoginStmt s: Security.Run(this, s); break;
            case TruncateStmt s:
                {
                    var name = s.Table[^1];
                    if (!S.Cat().Tables.ContainsKey(name)) throw new SqlError(4701, $"Cannot find the object \"{name}\" because it does not exist or you do not have permissions.");
                    NonQuery($"DELETE FROM {Translator.Q(name)}", null, name);
                    NonQuery("DELETE FROM sqlite_sequence WHERE name = $n COLLATE NOCASE", new() { ["$n"] = name });
                    break;
                }
            case NoopStmt s:
                // GRANT, DENY and REVOKE are all just stored alike by Security.Grant and are never
                // checked. SQL Server enforces them.
                if (Regex.IsMatch(s.Text, @"^\s*(GRANT|DENY|REVOKE)\b", RegexOptions.IgnoreCase)) Security.Grant(this, s.Text);
                else Log("ignored: " + s.Text);
                break;
            default: throw new SqlError(40000, "Unsupported statement.");
        }
    }

    public void RequireSysAdmin()
    {
        // Only sysadmin passes this check. In SQL Server, principals such as dbcreator,
        // securityadmin or db_owner members may also run many of the statements guarded by it.
        if (!S.IsSysAdmin) throw new SqlError(262, $"Permission denied in database '{S.Db}' for login '{S.Login}' (only sysadmin may do this in the stand-in).", 14);
    }

    void Throw(ThrowStmt s)
    {
        if (s.Args.Count == 0) throw CaughtError ?? new SqlError(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
        var vals = s.Args.Select(Eval).ToList();
        if (!s.Raiserror) throw new SqlError(Convert.ToInt32(vals[0]), Conv.ToText(vals[1]), 16, (byte)Convert.ToInt32(vals[2]));
        // A numeric first argument to RAISERROR gives the text "Error <id>" and error number 50000
        // here. SQL Server looks the message up in sys.messages and reports that id as the error
        // number. Each format specifier becomes the plain text of the next argument, with width,
        // precision and flags ignored.
        string msg = vals[0] is long id ? $"Error {id}" : Conv.ToText(vals[0]);
        int k = 3;
        msg = Regex.Replace(msg, @"%[-+ 0#]*\d*(\.\d+)?[sdiuxXo]", _ => k < vals.Count ? Conv.ToText(vals[k++]) : "(null)");
        int sev = Convert.ToInt32(vals[1]);
        if (sev <= 10) { _sink.Info(50000, msg); return; }
        throw new SqlError(50000, msg, (byte)Math.Min(sev, 25), (byte)Convert.ToInt32(vals[2]));
    }

    void DropTableVars()
    {
        foreach (var t in _f.TableVars)
            try { NonQuery($"DROP TABLE IF EXISTS temp.{Translator.Q(t)}"); } catch { }
    }

    // ---------------------------------------------------------------- SELECT
    void ExecSelect(SelectStmt st)
    {
        var core = st.Q.Body as SelectCore;
        var tr = new Translator(this);
        if (core != null && core.Items.Any(i => i.Var != null))
        {
            if (core.Items.Any(i => i.Var == null)) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
            var r = tr.Query(st.Q, null);
            var rows = Query(r.Sql, tr.Params, out _);
            if (rows.Count > 0)
                for (int i = 0; i < core.Items.Count; i++) { var v = GetVar(core.Items[i].Var!); v.Value = Conv.To(rows[^1][i], v.Type); }
            S.RowCount = rows.Count;
            return;
        }
        var q = tr.Query(st.Q, null);
        if (S.FmtOnly)
        {
            _sink.ResultSet(FinalizeCols(q.Cols, new()), new());
            Done(0xC1, 0);
            return;
        }
        var data = Query(q.Sql, tr.Params, out _);
        _sink.ResultSet(FinalizeCols(q.Cols, data), data);
        S.RowCount = data.Count;
        Done(0xC1, data.Count);
    }

    // ---------------------------------------------------------------- DML
    (TableDef Def, string SqlName) Target(string[] parts)
    {
        string name = parts[^1];
        if (name.StartsWith('@') || name.StartsWith('#')) { var d = TableVar(name); return (d, "temp." + Translator.Q(d.Name)); }
        // Writing tables of another database fails here, while SQL Server accepts three-part names
        // as DML targets.
        if (parts.Length >= 3 && parts[^3] != "" && !parts[^3].Equals(S.Db, StringComparison.OrdinalIgnoreCase))
            throw new SqlError(40000, $"The SQL Server stand-in cannot write tables of another database ({parts[^3]}.{name}).");
        if (S.Cat().Tables.TryGetValue(name, out var t)) return (t.Def, Translator.Q(t.Def.Name));
        // Views are never updatable here. SQL Server lets INSERT, UPDATE and DELETE go through a
        // view whose changes map to one base table.
        if (S.Cat().Views.ContainsKey(name)) throw new SqlError(4405, $"View or function '{name}' is not updatable (not supported by the SQL Server stand-in).");
        throw new SqlError(208, $"Invalid object name '{name}'.");
    }

    string DefaultSql(ColumnDef c)
    {
        if (c.Default == null) return "NULL";
        var e = new Parser(c.Default).ParseExpr();
        var (sql, t) = new Translator(this).Expr(e, new Scope()) is var r && r.Sql.Contains('$') ? (Translator.Literal(Eval(e)), r.Type) : r;
        return Translator.Assign(sql, t, c.SqlType);
    }

    void CheckIdentityInsert(TableDef def, IEnumerable<ColumnDef> cols)
    {
        // Table variables and # temp tables skip the IDENTITY_INSERT check here. SQL Server
        // enforces it on temp tables as well and rejects explicit identity values for table
        // variables.
        if (def.Name.StartsWith('@') || def.Name.StartsWith('#')) return;
        if (cols.Any(c => c.Identity) && !S.IdentityInsert.Contains(def.Name))
            throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{def.Name}' when IDENTITY_INSERT is set to OFF.");
    }

    void AfterInsert(TableDef def, long count)
    {
        S.RowCount = count;
        if (count > 0 && def.Columns.Any(c => c.Identity))
            S.ScopeIdentity = Query("SELECT last_insert_rowid()", new(), out _)[0][0];
    }

    void ExecInsert(InsertStmt st)
    {
        var (def, sqlName) = Target(st.Table);
        var cols = (st.Cols ?? def.Columns.Where(c => !c.Identity).Select(c => c.Name).ToList())
            .Select(n => def.Col(n) ?? throw new SqlError(207, $"Invalid column name '{n}'.")).ToList();
        CheckIdentityInsert(def, cols);
        string colList = "(" + string.Join(", ", cols.Select(c => Translator.Q(c.Name))) + ")";
        var tr = new Translator(this);
        string sql;
        if (st.DefaultValues) sql = $"INSERT INTO {sqlName} DEFAULT VALUES";
        else if (st.Source!.Body is ValuesQuery vq && st.Source.OrderBy.Count == 0)
        {
            var rows = new List<string>();
            foreach (var row in vq.Rows)
            {
                if (row.Count != cols.Count)
                    throw new SqlError(row.Count < cols.Count ? 109 : 110, row.Count < cols.Count
                        ? "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement."
                        : "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", 15);
                rows.Add("(" + string.Join(", ", row.Select((e, i) =>
                {
                    if (e is DefaultExpr) return DefaultSql(cols[i]);
                    var (x, t) = tr.Expr(e, new Scope());
                    return Translator.Assign(x, t, cols[i].SqlType);
                })) + ")");
            }
            sql = $"INSERT INTO {sqlName} {colList} VALUES {string.Join(", ", rows)}";
        }
        else
        {
            var r = tr.Query(st.Source, null, forceNames: true);
            if (r.Cols.Count != cols.Count) throw new SqlError(120, "The select list for the INSERT statement contains fewer or more items than the insert list. The number of SELECT values must match the number of INSERT columns.", 15);
            sql = $"INSERT INTO {sqlName} {colList} SELECT {string.Join(", ", cols.Select((c, i) => Translator.Assign(Translator.Q(r.SqlNames[i]), r.Cols[i].Type, c.SqlType)))} FROM ({r.Sql}) WHERE true";
        }
        if (st.Output != null)
        {
            var ret = Query(sql + " RETURNING *", tr.Params, out var names, def.Name);
            AfterInsert(def, ret.Count);
            Output(st.Output, def, ret, names, null, null);
            Done(0xC3, ret.Count);
            return;
        }
        int n = NonQuery(sql, tr.Params, def.Name);
        AfterInsert(def, n);
        Done(0xC3, n);
    }

    /// <summary>Inserts already computed rows (bulk-style), converting each value to its column type.</summary>
    public void InsertRows(TableDef def, List<ColumnDef> cols, List<object?[]> rows)
    {
        var (_, sqlName) = Target(new[] { def.Name.Contains('#') && def.Name.StartsWith('@') ? def.Name[..def.Name.IndexOf('#')] : def.Name });
        using var cmd = S.Conn().CreateCommand();
        cmd.CommandText = $"INSERT INTO {sqlName} ({string.Join(", ", cols.Select(c => Translator.Q(c.Name)))}) VALUES ({string.Join(", ", cols.Select((_, i) => "$r" + i))})";
        Log($"SQLITE: {cmd.CommandText}  ({rows.Count} rows)");
        var ps = cols.Select((_, i) => cmd.Parameters.Add(new SqliteParameter("$r" + i, null))).ToList();
        foreach (var row in rows)
        {
            for (int i = 0; i < cols.Count; i++) ps[i].Value = Conv.To(i < row.Length ? row[i] : null, cols[i].SqlType) ?? DBNull.Value;
            try { cmd.ExecuteNonQuery(); }
            catch (SqliteException e) { throw MapSqliteError(e, S, def.Name); }
        }
        AfterInsert(def, rows.Count);
    }

    /// <summary>Computes OUTPUT rows over INSERTED/DELETED (and a MERGE source row) and sends them or stores them INTO a table.</summary>
    void Output(OutputClause o, TableDef def, List<object?[]> rows, List<string> names, string? srcAlias, List<(List<ColumnInfo> Cols, object?[] Row)>? srcRows, string pseudo = "INSERTED")
    {
        var tcols = names.Select(n => def.Col(n) is { } c ? new ColumnInfo(c.Name, c.SqlType) : new ColumnInfo(n, Translator.NullType)).ToList();
        var outRows = new List<object?[]>();
        List<ColumnInfo>? outCols = null;
        for (int i = 0; i < rows.Count; i++)
        {
            TableSrc from = RowSource(pseudo, tcols, rows[i]);
            if (srcAlias != null && srcRows != null) from = new JoinSrc { L = from, R = RowSource(srcAlias, srcRows[i].Cols, srcRows[i].Row), Kind = "CROSS" };
            var sel = new Select { Body = new SelectCore { Items = o.Items, From = from } };
            var tr = new Translator(this);
            var r = tr.Query(sel, null);
            outCols ??= r.Cols;
            outRows.AddRange(Query(r.Sql, tr.Params, out _));
        }
        outCols ??= new Translator(this).Query(new Select { Body = new SelectCore { Items = o.Items, From = RowSource(pseudo, tcols, new object?[tcols.Count]) } }, null).Cols;
        if (o.Into != null)
        {
            var (tdef, _) = Target(o.Into);
            var cols = (o.IntoCols ?? tdef.Columns.Where(c => !c.Identity).Select(c => c.Name).ToList()).Select(n => tdef.Col(n) ?? throw new SqlError(207, $"Invalid column name '{n}'.")).ToList();
            var saveId = S.ScopeIdentity; var saveCount = S.RowCount;
            InsertRows(tdef, cols, outRows);
            S.ScopeIdentity = saveId; S.RowCount = saveCount;
        }
        else _sink.ResultSet(FinalizeCols(outCols, outRows), outRows);
    }

    (string Alias, TableDef Def, string SqlName, Scope Scope) DmlTarget(TableSrc target, TableSrc? from)
    {
        if (target is not NamedSrc n) throw new SqlError(40000, "The SQL Server stand-in only updates named tables.");
        string alias = n.Alias ?? n.Name;
        NamedSrc real = n;
        if (from != null)
        {
            // UPDATE or DELETE with a FROM clause works here only when that FROM names the target
            // table itself, by name or alias. SQL Server also accepts joins there.
            if (from is NamedSrc fn && (fn.Alias ?? fn.Name).Equals(n.Name, StringComparison.OrdinalIgnoreCase)) { real = fn; alias = fn.Alias ?? fn.Name; }
            else throw new SqlError(40000, "UPDATE/DELETE ... FROM with joins is not supported by the SQL Server stand-in.");
        }
        var (def, sqlName) = Target(real.Parts);
        var scope = new Scope();
        scope.Sources.Add(new Source { Name = alias, TableName = def.Name, SqlAlias = Translator.Q(alias), Cols = def.Columns.Select(c => new ColumnInfo(c.Name, c.SqlType, c.Nullable, c.Identity)).ToList() });
        return (alias, def, sqlName, scope);
    }

    string TopFilter(Expr? top, string sqlName, string? where, Translator tr, Scope scope) =>
        top == null ? (where == null ? "" : " WHERE " + where)
        : $" WHERE rowid IN (SELECT rowid FROM {sqlName} AS {scope.Sources[0].SqlAlias}{(where == null ? "" : " WHERE " + where)} LIMIT {tr.Expr(top, scope).Sql})";

    void ExecUpdate(UpdateStmt st)
    {
        var (alias, def, sqlName, scope) = DmlTarget(st.Target, st.From);
        var tr = new Translator(this);
        var sets = new List<string>();
        foreach (var (col, op, e) in st.Sets)
        {
            // Assigning a variable in an UPDATE's SET list is rejected here, though SQL Server
            // supports it.
            if (col.StartsWith('@')) throw new SqlError(40000, "SET @variable inside UPDATE is not supported by the SQL Server stand-in.");
            var c = def.Col(col) ?? throw new SqlError(207, $"Invalid column name '{col}'.");
            if (c.Identity) throw new SqlError(8102, $"Cannot update identity column '{c.Name}'.");
            var expr = op == "=" ? e : new Binary { Op = op[..1], L = new ColRef { Parts = new[] { alias, c.Name } }, R = e };
            if (expr is DefaultExpr) { sets.Add($"{Translator.Q(c.Name)} = {DefaultSql(c)}"); continue; }
            var (x, t) = tr.Expr(expr, scope);
            sets.Add($"{Translator.Q(c.Name)} = {Translator.Assign(x, t, c.SqlType)}");
        }
        string? where = st.Where != null ? tr.Cond(st.Where, scope) : null;
        string sql = $"UPDATE {sqlName} AS {Translator.Q(alias)} SET {string.Join(", ", sets)}{TopFilter(st.Top, sqlName, where, tr, scope)}";
        RunDml(sql, tr, def, st.Output, 0xC5, "INSERTED");
    }

    void ExecDelete(DeleteStmt st)
    {
        var (alias, def, sqlName, scope) = DmlTarget(st.Target, st.From);
        var tr = new Translator(this);
        string? where = st.Where != null ? tr.Cond(st.Where, scope) : null;
        string sql = $"DELETE FROM {sqlName} AS {Translator.Q(alias)}{TopFilter(st.Top, sqlName, where, tr, scope)}";
        RunDml(sql, tr, def, st.Output, 0xC4, "DELETED");
    }

    // Runs an UPDATE or DELETE; with an OUTPUT clause the changed rows come back as its result set.
    void RunDml(string sql, Translator tr, TableDef def, OutputClause? output, int curCmd, string pseudo)
    {
        if (output != null)
        {
            var ret = Query(sql + " RETURNING *", tr.Params, out var names, def.Name);
            S.RowCount = ret.Count;
            Output(output, def, ret, names, null, null, pseudo);
            Done(curCmd, ret.Count);
            return;
        }
        int n = NonQuery(sql, tr.Params, def.Name);
        S.RowCount = n;
        Done(curCmd, n);
    }

    void ExecMerge(MergeStmt st)
    {
        // SQL Server's MERGE can also update or delete matched rows. Here only the insert branch
        // exists: each source row is checked against ON with an inner join, and only unmatched
        // rows become their own INSERT.
        if (st.HasMatched) throw new SqlError(40000, "MERGE with WHEN MATCHED is not supported by the SQL Server stand-in.");
        var (def, sqlName) = Target(st.Target.Parts);
        string srcAlias = st.Source.Alias ?? "src";
        var tr = new Translator(this);
        var src = tr.Query(new Select { Body = new SelectCore { Items = new() { new SelectItem { Star = true } }, From = st.Source } }, null);
        var srcRows = Query(src.Sql, tr.Params, out _);
        var srcCols = src.Cols;
        var cols = (st.InsertCols.Count > 0 ? st.InsertCols : def.Columns.Where(c => !c.Identity).Select(c => c.Name).ToList())
            .Select(n => def.Col(n) ?? throw new SqlError(207, $"Invalid column name '{n}'.")).ToList();
        CheckIdentityInsert(def, cols);
        var inserted = new List<object?[]>();
        var used = new List<(List<ColumnInfo>, object?[])>();
        List<string> names = new();
        foreach (var row in srcRows)
        {
            var rowSrc = RowSource(srcAlias, srcCols, row);
            var t2 = new Translator(this);
            var match = t2.Query(new Select { Body = new SelectCore { Items = new() { new SelectItem { E = new Lit { Value = 1L } } }, From = new JoinSrc { L = st.Target, R = rowSrc, Kind = "INNER", On = st.On } } }, null);
            if (Query(match.Sql + " LIMIT 1", t2.Params, out _).Count > 0) continue;
            var t3 = new Translator(this);
            var values = t3.Query(new Select { Body = new SelectCore { Items = st.InsertValues.Select(e => new SelectItem { E = e }).ToList(), From = rowSrc } }, null, forceNames: true);
            string sql = $"INSERT INTO {sqlName} ({string.Join(", ", cols.Select(c => Translator.Q(c.Name)))}) SELECT {string.Join(", ", cols.Select((c, i) => Translator.Assign(Translator.Q(values.SqlNames[i]), values.Cols[i].Type, c.SqlType)))} FROM ({values.Sql}) WHERE true RETURNING *";
            var ret = Query(sql, t3.Params, out names, def.Name);
            inserted.AddRange(ret);
            foreach (var _ in ret) used.Add((srcCols, row));
        }
        AfterInsert(def, inserted.Count);
        if (st.Output != null) Output(st.Output, def, inserted, names, srcAlias, used);
        Done(0xC3, inserted.Count);
    }

    // ---------------------------------------------------------------- EXEC
    void ExecExec(ExecStmt st)
    {
        if (st.Proc == null)
        {
            var sql = Conv.ToText(Eval(st.Dynamic!));
            Log("EXEC dynamic SQL: " + sql);
            new Executor(S, _sink) { _rpc = _rpc, CaughtError = CaughtError }.RunBatch(sql, null, _f.Depth + 1);
            return;
        }
        var args = new List<ExecArgValue>();
        foreach (var a in st.Args)
        {
            if (a.E == null) { args.Add(new ExecArgValue(a.Name, DefaultMarker, SqlType.Int, false)); continue; }
            var (v, t) = EvalTyped(a.E);
            args.Add(new ExecArgValue(a.Name, v, t, a.Output));
        }
        var proc = st.Proc;
        if (proc.Length == 1 && proc[0].StartsWith('@')) proc = new Parser(Conv.ToText(GetVar(proc[0]).Value)).ParseMultiName();
        int status = ExecProc(proc, args);
        for (int i = 0; i < st.Args.Count; i++)
            if (st.Args[i].Output && st.Args[i].E is VarRef vr) { var v = GetVar(vr.Name); v.Value = Conv.To(args[i].Value, v.Type); }
        if (st.ReturnVar != null) GetVar(st.ReturnVar).Value = (long)status;
    }

    static readonly object DefaultMarker = new();

    /// <summary>Runs a system or user procedure; returns its return status.</summary>
    public int ExecProc(string[] name, List<ExecArgValue> args)
    {
        string pn = name[^1];
        object? Arg(int i, string n) => args.FirstOrDefault(a => a.Name != null && a.Name.Equals(n, StringComparison.OrdinalIgnoreCase))?.Value is { } v && v != DefaultMarker ? v
            : i < args.Count && args[i].Name == null && args[i].Value != DefaultMarker ? args[i].Value : null;
        Log($"EXEC {string.Join(".", name.Where(p => p != ""))} " + string.Join(", ", args.Select(a => (a.Name ?? "") + "=" + Session.Show(a.Value == DefaultMarker ? "DEFAULT" : a.Value))));
        switch (pn.ToLowerInvariant())
        {
            case "sp_executesql":
                {
                    var stmt = Conv.ToText(Arg(0, "@stmt"));
                    var declText = Arg(1, "@params") as string;
                    var decls = declText != null ? new Parser(declText).ParseParamDecls() : new List<ProcParam>();
                    var vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
                    var rest = args.Where(a => a.Name == null || !(a.Name.Equals("@stmt", StringComparison.OrdinalIgnoreCase) || a.Name.Equals("@params", StringComparison.OrdinalIgnoreCase))).Skip(args.Take(2).Count(a => a.Name == null)).ToList();
                    for (int i = 0; i < rest.Count; i++)
                    {
                        var decl = rest[i].Name != null ? decls.FirstOrDefault(d => d.Name.Equals(rest[i].Name, StringComparison.OrdinalIgnoreCase)) : i < decls.Count ? decls[i] : null;
                        if (decl == null) throw new SqlError(8145, $"{rest[i].Name} is not a parameter for procedure sp_executesql.");
                        vars[decl.Name] = new Var { Type = decl.Type, Value = rest[i].Value == DefaultMarker ? null : Conv.To(rest[i].Value, decl.Type) };
                    }
                    foreach (var d in decls) if (!vars.ContainsKey(d.Name)) vars[d.Name] = new Var { Type = d.Type, Value = d.Default != null ? Conv.To(Eval(d.Default), d.Type) : null };
                    new Executor(S, _sink) { _rpc = _rpc }.RunBatch(stmt, vars, _f.Depth + 1);
                    foreach (var a in rest.Where(a => a.Output && a.Name != null)) a.Value = vars[a.Name!].Value;
                    return 0;
                }
            case "sp_addrolemember": Security.AddRoleMember(this, Conv.ToText(Arg(0, "@rolename")), Conv.ToText(Arg(1, "@membername"))); return 0;
            case "sp_droprolemember": Security.DropRoleMember(this, Conv.ToText(Arg(0, "@rolename")), Conv.ToText(Arg(1, "@membername"))); return 0;
            case "sp_addsrvrolemember": Security.AddServerRole(this, Conv.ToText(Arg(0, "@loginame")), Conv.ToText(Arg(1, "@rolename"))); return 0;
            case "sp_tablecollations_100": case "sp_tablecollations_90": case "sp_tablecollations":
                {
                    var obj = new Parser(Conv.ToText(Arg(0, "@object"))).ParseMultiName()[^1];
                    var def = obj.StartsWith('#') ? TableVar(obj) : S.Cat().Tables.TryGetValue(obj, out var t) ? t.Def : throw new SqlError(208, $"Invalid object name '{obj}'.");
                    var cols = new List<ColumnInfo> { new("colid", SqlType.Int), new("name", SqlType.Sysname), new("tds_collation_100", new SqlType("binary", 5)), new("collation_100", SqlType.Sysname) };
                    var rows = def.Columns.Select((c, i) => new object?[] { (long)(i + 1), c.Name, c.SqlType.IsString ? Tds.Collation : null, c.SqlType.IsString ? "SQL_Latin1_General_CP1_CI_AS" : null }).ToList();
                    _sink.ResultSet(cols, rows);
                    Done(0xC1, rows.Count);
                    return 0;
                }
            // These procedures do nothing here and just report success. In SQL Server,
            // sp_getapplock and sp_releaseapplock take and free an application lock,
            // sp_set_session_context stores a key, and sp_reset_connection resets the session.
            case "sp_getapplock": case "sp_releaseapplock": case "sp_set_session_context": case "sp_reset_connection": return 0;
        }
        var cat = S.Cat(name.Length >= 3 && name[^3] != "" ? name[^3] : null);
        if (!cat.Procs.TryGetValue(pn, out var p)) throw new SqlError(2812, $"Could not find stored procedure '{pn}'.");
        CreateProcStmt proc;
        lock (ProcCache)
            if (!ProcCache.TryGetValue(p.Text, out proc!)) ProcCache[p.Text] = proc = (CreateProcStmt)new Parser(p.Text).ParseBatch()[0];
        var vars2 = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Count; i++)
        {
            var a = args[i];
            var pp = a.Name != null ? proc.Params.FirstOrDefault(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)) : i < proc.Params.Count ? proc.Params[i] : null;
            if (pp == null) throw new SqlError(a.Name != null ? 8145 : 8144, a.Name != null ? $"{a.Name} is not a parameter for procedure {pn}." : $"Procedure or function {pn} has too many arguments specified.");
            if (a.Value == DefaultMarker) continue;
            vars2[pp.Name] = new Var { Type = pp.Type, Value = Conv.To(a.Value, pp.Type) };
        }
        foreach (var pp in proc.Params.Where(x => !vars2.ContainsKey(x.Name)))
        {
            if (pp.Default == null) throw new SqlError(201, $"Procedure or function '{pn}' expects parameter '{pp.Name}', which was not supplied.");
            vars2[pp.Name] = new Var { Type = pp.Type, Value = Conv.To(Eval(pp.Default), pp.Type) };
        }
        var saved = _f;
        _f = new Frame { Vars = vars2, Depth = saved.Depth + 1 };
        long ret = 0;
        var savedNoCount = S.NoCount;
        try { RunList(proc.Body); }
        catch (ReturnSignal r) { ret = r.Value; }
        finally { DropTableVars(); _f = saved; S.NoCount = savedNoCount; }
        foreach (var a in args.Where(a => a.Output && a.Name != null && vars2.ContainsKey(a.Name))) a.Value = vars2[a.Name!].Value;
        for (int i = 0; i < args.Count; i++) if (args[i].Output && args[i].Name == null && i < proc.Params.Count) args[i].Value = vars2[proc.Params[i].Name].Value;
        return (int)ret;
    }

}

/// <summary>CREATE/ALTER/DROP of tables, indexes, procedures and views.</summary>
public static class Ddl
{
    static string Q(string s) => Translator.Q(s);

    public static string CreateTable(Executor x, TableDef d, bool temp)
    {
        var parts = new List<string>();
        bool rowidPk = d.Pk.Count == 1 && d.Col(d.Pk[0])?.Identity == true;
        foreach (var c in d.Columns)
        {
            var t = c.SqlType;
            var sb = new System.Text.StringBuilder(Q(c.Name)).Append(' ');
            if (rowidPk && c.Name.Equals(d.Pk[0], StringComparison.OrdinalIgnoreCase)) sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT");
            else sb.Append(t.ToString().Replace("(max)", "(-1)"));
            if (t.IsString || t.Name == "uniqueidentifier") sb.Append(" COLLATE TSQL_CI");
            if (!c.Nullable) sb.Append(" NOT NULL");
            if (c.Default != null) sb.Append(" DEFAULT (").Append(DefaultExpr(x, c)).Append(')');
            parts.Add(sb.ToString());
        }
        if (d.Pk.Count > 0 && !rowidPk) parts.Add($"CONSTRAINT {Q(d.PkName ?? "PK_" + d.Name)} PRIMARY KEY ({string.Join(", ", d.Pk.Select(Q))})");
        foreach (var u in d.Uniques) parts.Add($"CONSTRAINT {Q(u.Name)} UNIQUE ({string.Join(", ", u.Cols.Select(Q))})");
        if (!temp)
            foreach (var f in d.Fks)
                parts.Add($"CONSTRAINT {Q(f.Name)} FOREIGN KEY ({string.Join(", ", f.Cols.Select(Q))}) REFERENCES {Q(f.RefTable)}" +
                    (f.RefCols.Count > 0 ? $" ({string.Join(", ", f.RefCols.Select(Q))})" : "") + $" ON DELETE {f.OnDelete} ON UPDATE {f.OnUpdate}");
        return $"CREATE {(temp ? "TEMP " : "")}TABLE {Q(d.Name)} ({string.Join(", ", parts)})";
    }

    /// <summary>A column default as SQLite can keep it: a constant, or the current time for GETDATE() and the like.</summary>
    static string DefaultExpr(Executor x, ColumnDef c)
    {
        var text = c.Default!.Trim();
        while (text.StartsWith('(') && text.EndsWith(')')) text = text[1..^1].Trim();
        var u = text.ToUpperInvariant();
        if (Regex.IsMatch(u, @"^(GETDATE|SYSDATETIME|CURRENT_TIMESTAMP|GETUTCDATE|SYSUTCDATETIME)\b"))
            return u.Contains("UTC") ? "strftime('%Y-%m-%d %H:%M:%f0000', 'now')" : "strftime('%Y-%m-%d %H:%M:%f0000', 'now', 'localtime')";
        // NEWSEQUENTIALID gets the same random GUID as NEWID here, not the increasing values SQL
        // Server generates.
        if (u.StartsWith("NEWID") || u.StartsWith("NEWSEQUENTIALID"))
            return "lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || substr('89ab', 1 + (abs(random()) % 4), 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))";
        // Any other default is evaluated once, when the table or column is created, and stored as
        // a constant. SQL Server evaluates the default expression for each inserted row.
        var v = Conv.To(x.Eval(new Parser(text).ParseExpr()), c.SqlType);
        return Translator.Literal(v);
    }

    public static void CreateTableStmt(Executor x, CreateTableStmt s)
    {
        var d = s.Def;
        d.Name = s.Name[^1];
        if (d.Name.StartsWith('#'))
        {
            if (x.S.TempTables.ContainsKey(d.Name)) throw new SqlError(2714, $"There is already an object named '{d.Name}' in the database.");
            x.NonQuery(CreateTable(x, d, true));
            x.S.TempTables[d.Name] = d;
            return;
        }
        var cat = x.S.Cat();
        if (cat.ObjectType(d.Name) != null) throw new SqlError(2714, $"There is already an object named '{d.Name}' in the database.");
        foreach (var f in d.Fks)
        {
            var rt = f.RefTable.Equals(d.Name, StringComparison.OrdinalIgnoreCase) ? d : cat.Tables.TryGetValue(f.RefTable, out var r) ? r.Def
                : throw new SqlError(1767, $"Foreign key '{f.Name}' references invalid table '{f.RefTable}'.");
            if (f.RefCols.Count == 0) f.RefCols = rt.Pk.ToList();
        }
        x.NonQuery(CreateTable(x, d, false));
        Record(x, d.Name, "U", null, JsonSerializer.Serialize(d));
    }

    static void Record(Executor x, string name, string type, string? parent, string def)
    {
        x.NonQuery("INSERT INTO __tsql_objects (name, type, parent, definition, created) VALUES ($n, $t, $p, $d, $c)",
            new() { ["$n"] = name, ["$t"] = type, ["$p"] = parent, ["$d"] = def, ["$c"] = DateTime.Now.ToString(Conv.DtFormat) });
        x.S.SchemaChanged();
    }

    static void Update(Executor x, string name, string type, string def)
    {
        x.NonQuery("UPDATE __tsql_objects SET definition = $d WHERE name = $n AND type = $t", new() { ["$n"] = name, ["$t"] = type, ["$d"] = def });
        x.S.SchemaChanged();
    }

    public static void CreateIndex(Executor x, IndexDef ix)
    {
        var cat = x.S.Cat();
        if (!cat.Tables.TryGetValue(ix.Table, out var t)) throw new SqlError(1088, $"Cannot find the object \"{ix.Table}\" because it does not exist or you do not have permissions.");
        if (cat.Indexes.ContainsKey(ix.Name)) throw new SqlError(1913, $"The operation failed because an index or statistics with name '{ix.Name}' already exists on table '{ix.Table}'.");
        foreach (var c in ix.Cols) if (t.Def.Col(c) == null) throw new SqlError(1911, $"Column name '{c}' does not exist in the target table or view.");
        ix.Table = t.Def.Name;
        string where = "";
        if (ix.Where != null)
        {
            var scope = new Scope { Unqualified = true };
            scope.Sources.Add(new Source { Name = t.Def.Name, SqlAlias = Q(t.Def.Name), Cols = t.Def.Columns.Select(c => new ColumnInfo(c.Name, c.SqlType)).ToList() });
            where = " WHERE " + new Translator(x).Cond(new Parser(ix.Where).ParseExpr(), scope);
        }
        x.NonQuery($"CREATE {(ix.Unique ? "UNIQUE " : "")}INDEX {Q(ix.Name)} ON {Q(t.Def.Name)} ({string.Join(", ", ix.Cols.Select(Q))}){where}", null, t.Def.Name);
        Record(x, ix.Name, "IX", t.Def.Name, JsonSerializer.Serialize(ix));
    }

    public static void AlterTable(Executor x, AlterTableStmt s)
    {
        string name = s.Name[^1];
        var cat = x.S.Cat();
        if (!cat.Tables.TryGetValue(name, out var tb)) throw new SqlError(4902, $"Cannot find the object \"{name}\" because it does not exist or you do not have permissions.");
        var d = tb.Def;
        switch (s.Action)
        {
            case "ADD":
                foreach (var c in s.Add.Columns)
                {
                    if (d.Col(c.Name) is { } existing)
                    {
                        if (c.Default != null && existing.Default == null && c.Type == "int") { existing.Default = c.Default; existing.DefaultName = c.DefaultName; continue; }
                        throw new SqlError(2705, $"Column names in each table must be unique. Column name '{c.Name}' in table '{name}' is specified more than once.");
                    }
                    var copy = new ColumnDef { Name = c.Name, Type = c.Type, Nullable = c.Nullable || c.Default == null, Default = c.Default, DefaultName = c.DefaultName };
                    var one = new TableDef { Name = "x", Columns = { copy } };
                    var colSql = CreateTable(x, one, true);
                    colSql = colSql[(colSql.IndexOf('(') + 1)..^1];
                    x.NonQuery($"ALTER TABLE {Q(d.Name)} ADD COLUMN {colSql}", null, d.Name);
                    d.Columns.Add(new ColumnDef { Name = c.Name, Type = c.Type, Nullable = c.Nullable, Default = c.Default, DefaultName = c.DefaultName, Identity = c.Identity });
                }
                // Foreign keys added by ALTER TABLE only enter the recorded definition. SQLite
                // gets no constraint for them, so unlike in SQL Server nothing checks them.
                foreach (var f in s.Add.Fks)
                {
                    if (!cat.Tables.TryGetValue(f.RefTable, out var rt)) throw new SqlError(1767, $"Foreign key '{f.Name}' references invalid table '{f.RefTable}'.");
                    if (f.RefCols.Count == 0) f.RefCols = rt.Def.Pk.ToList();
                    d.Fks.Add(f);
                    x.S.Server.Log($"[{x.S.Spid}]   note: foreign key {f.Name} added by ALTER TABLE is recorded but not enforced by the stand-in");
                }
                break;
            case "DROPCOLUMN":
                foreach (var cn in s.Drop)
                {
                    var c = d.Col(cn);
                    if (c == null) { if (s.IfExists) continue; throw new SqlError(4924, $"ALTER TABLE DROP COLUMN failed because column '{cn}' does not exist in table '{name}'."); }
                    x.NonQuery($"ALTER TABLE {Q(d.Name)} DROP COLUMN {Q(c.Name)}", null, d.Name);
                    d.Columns.Remove(c);
                }
                break;
            case "DROPCONSTRAINT":
                foreach (var cn in s.Drop)
                {
                    if (d.Fks.RemoveAll(f => f.Name.Equals(cn, StringComparison.OrdinalIgnoreCase)) > 0) continue;
                    var dc = d.Columns.FirstOrDefault(c => c.Default != null && (c.DefaultName ?? $"DF_{d.Name}_{c.Name}").Equals(cn, StringComparison.OrdinalIgnoreCase));
                    if (dc != null) { dc.Default = null; dc.DefaultName = null; continue; }
                    var u = d.Uniques.FirstOrDefault(q => q.Name.Equals(cn, StringComparison.OrdinalIgnoreCase));
                    if (u != null) { x.NonQuery($"DROP INDEX IF EXISTS {Q(u.Name)}"); d.Uniques.Remove(u); continue; }
                    if (string.Equals(d.PkName, cn, StringComparison.OrdinalIgnoreCase)) { x.NonQuery($"DROP INDEX IF EXISTS {Q(cn)}"); d.PkName = null; d.Pk = new(); continue; }
                    if (!s.IfExists) throw new SqlError(3728, $"'{cn}' is not a constraint.");
                }
                break;
            case "ALTERCOLUMN":
                {
                    var c = d.Col(s.Alter!.Name) ?? throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{s.Alter.Name}' does not exist in table '{name}'.");
                    // Only the recorded type and nullability change; stored values are neither
                    // converted nor checked. SQL Server converts existing data and fails a change
                    // to NOT NULL while nulls remain.
                    c.Type = s.Alter.Type; c.Nullable = s.Alter.Nullable;
                    x.S.Server.Log($"[{x.S.Spid}]   note: ALTER COLUMN {name}.{c.Name} changes the recorded type only (SQLite keeps the old declaration)");
                    break;
                }
            default: return;
        }
        Update(x, d.Name, "U", JsonSerializer.Serialize(d));
    }

    public static void Drop(Executor x, DropStmt s)
    {
        foreach (var parts in s.Names)
        {
            string name = parts[^1];
            var cat = x.S.Cat();
            switch (s.Kind)
            {
                case "TABLE":
                    if (name.StartsWith('#')) { if (x.S.TempTables.ContainsKey(name)) x.S.DropTemp(name); else if (!s.IfExists) throw new SqlError(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.", 11); break; }
                    if (!cat.Tables.TryGetValue(name, out var t)) { if (s.IfExists) break; throw new SqlError(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.", 11); }
                    var refBy = cat.Tables.Values.FirstOrDefault(o => !o.Def.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && o.Def.Fks.Any(f => f.RefTable.Equals(name, StringComparison.OrdinalIgnoreCase)));
                    if (refBy.Def != null) throw new SqlError(3726, $"Could not drop object '{name}' because it is referenced by a FOREIGN KEY constraint.");
                    x.NonQuery($"DROP TABLE {Q(t.Def.Name)}", null, t.Def.Name);
                    x.NonQuery("DELETE FROM __tsql_objects WHERE (type = 'U' AND name = $n) OR (type = 'IX' AND parent = $n)", new() { ["$n"] = t.Def.Name });
                    x.S.SchemaChanged();
                    break;
                case "INDEX":
                    {
                        string ixName = s.OnTable != null || parts.Length < 2 ? name : parts[^1];
                        if (!cat.Indexes.ContainsKey(ixName)) { if (s.IfExists) break; throw new SqlError(3701, $"Cannot drop the index '{ixName}', because it does not exist or you do not have permission.", 11); }
                        x.NonQuery($"DROP INDEX {Q(ixName)}");
                        x.NonQuery("DELETE FROM __tsql_objects WHERE type = 'IX' AND name = $n", new() { ["$n"] = ixName });
                        x.S.SchemaChanged();
                        break;
                    }
                case "PROCEDURE": case "VIEW":
                    {
                        var dict = s.Kind == "VIEW" ? cat.Views : cat.Procs;
                        if (!dict.ContainsKey(name)) { if (s.IfExists) break; throw new SqlError(3701, $"Cannot drop the {s.Kind.ToLowerInvariant()} '{name}', because it does not exist or you do not have permission.", 11); }
                        x.NonQuery("DELETE FROM __tsql_objects WHERE type = $t AND name = $n", new() { ["$n"] = name, ["$t"] = s.Kind == "VIEW" ? "V" : "P" });
                        x.S.SchemaChanged();
                        break;
                    }
                case "DATABASE":
                    x.RequireSysAdmin();
                    if (!x.S.Server.DbExists(name)) { if (s.IfExists) break; x.S.Server.DropDatabase(name); }
                    if (x.S.Db.Equals(name, StringComparison.OrdinalIgnoreCase)) throw new SqlError(3702, $"Cannot drop database \"{name}\" because it is currently in use.");
                    x.S.Server.DropDatabase(name);
                    break;
                case "LOGIN": case "USER": case "ROLE": Security.Drop(x, s.Kind, name, s.IfExists); break;
            }
        }
    }

    public static void CreateProc(Executor x, CreateProcStmt s)
    {
        string name = s.Name[^1];
        var cat = x.S.Cat();
        string type = s.IsView ? "V" : "P";
        bool exists = (s.IsView ? cat.Views.ContainsKey(name) : cat.Procs.ContainsKey(name));
        if (s.IsView) new Translator(x).Query(s.ViewQuery!, null);
        if (exists)
        {
            if (!s.OrAlter) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
            Update(x, name, type, s.Text);
            return;
        }
        if (cat.ObjectType(name) != null) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        if (s.OrAlter && !s.Text.TrimStart().StartsWith("CREATE", StringComparison.OrdinalIgnoreCase) && !s.Text.Contains("OR ALTER", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(208, $"Invalid object name '{name}'.");
        Record(x, name, type, null, s.Text);
    }

}

/// <summary>Logins, users, roles and grants.</summary>
public static class Security
{
    public static void Run(Executor x, LoginStmt s)
    {
        var S = x.S;
        switch (s.Kind)
        {
            case "CREATE LOGIN":
                {
                    x.RequireSysAdmin();
                    // Only SQL logins with a password can be created here. SQL Server also creates
                    // Windows logins.
                    if (s.Password == null) throw new SqlError(15401, $"Windows NT user or group '{s.Name}' not found (the stand-in supports SQL logins only).");
                    var m = S.Conn("master");
                    if (Storage.Query(m, "SELECT 1 FROM __tsql_logins WHERE name = $n", ("$n", s.Name)).Count > 0 || s.Name.Equals(S.Server.AdminLogin, StringComparison.OrdinalIgnoreCase))
                        throw new SqlError(15025, $"The server principal '{s.Name}' already exists.");
                    Storage.Exec(m, "INSERT INTO __tsql_logins (name, password, sysadmin, principal_id, created) VALUES ($n, $p, 0, NULL, $d)",
                        ("$n", s.Name), ("$p", Session.HashPassword(s.Password)), ("$d", DateTime.Now.ToString(Conv.DtFormat)));
                    S.Server.Log($"[{S.Spid}]   created login {s.Name}");
                    break;
                }
            case "ALTER LOGIN":
                // ALTER LOGIN without a password changes nothing here, while SQL Server applies
                // its other options.
                if (s.Password != null)
                {
                    if (!S.IsSysAdmin && !s.Name.Equals(S.Login, StringComparison.OrdinalIgnoreCase)) x.RequireSysAdmin();
                    Storage.Exec(S.Conn("master"), "UPDATE __tsql_logins SET password = $p WHERE name = $n", ("$n", s.Name), ("$p", Session.HashPassword(s.Password)));
                }
                break;
            case "CREATE USER": case "CREATE ROLE":
                {
                    x.RequireSysAdmin();
                    var c = S.Conn();
                    if (Storage.Query(c, "SELECT 1 FROM __tsql_principals WHERE name = $n", ("$n", s.Name)).Count > 0)
                        throw new SqlError(15023, $"User, group, or role '{s.Name}' already exists in the current database.");
                    string? login = s.Kind == "CREATE USER" ? s.Login ?? s.Name : null;
                    if (login != null && !login.Equals(S.Server.AdminLogin, StringComparison.OrdinalIgnoreCase) &&
                        Storage.Query(S.Conn("master"), "SELECT 1 FROM __tsql_logins WHERE name = $n", ("$n", login)).Count == 0)
                        throw new SqlError(15007, $"'{login}' is not a valid login or you do not have permission.");
                    Storage.Exec(c, "INSERT INTO __tsql_principals (principal_id, name, type, login) VALUES ((SELECT max(5, ifnull(max(principal_id), 0) + 1) FROM __tsql_principals WHERE principal_id < 16384), $n, $t, $l)",
                        ("$n", s.Name), ("$t", s.Kind == "CREATE USER" ? "S" : "R"), ("$l", login));
                    break;
                }
            case "ALTER ROLE": AddRoleMember(x, s.Role!, s.Name); break;
            case "DROP MEMBER": DropRoleMember(x, s.Role!, s.Name); break;
        }
    }

    static long Principal(SqliteConnection c, string name, string? type, int err, string msg)
    {
        var r = Storage.Query(c, "SELECT principal_id FROM __tsql_principals WHERE name = $n" + (type != null ? " AND type = $t" : ""), ("$n", name), ("$t", type));
        return r.Count > 0 ? (long)r[0][0]! : throw new SqlError(err, msg);
    }

    public static void AddRoleMember(Executor x, string role, string member)
    {
        x.RequireSysAdmin();
        var c = x.S.Conn();
        long r = Principal(c, role, "R", 15151, $"Cannot alter the role '{role}', because it does not exist or you do not have permission.");
        long m = Principal(c, member, null, 15151, $"Cannot add the principal '{member}', because it does not exist or you do not have permission.");
        Storage.Exec(c, "INSERT OR IGNORE INTO __tsql_role_members VALUES ($r, $m)", ("$r", r), ("$m", m));
        x.S.Server.Log($"[{x.S.Spid}]   added {member} to role {role}");
    }

    public static void DropRoleMember(Executor x, string role, string member)
    {
        x.RequireSysAdmin();
        var c = x.S.Conn();
        long r = Principal(c, role, "R", 15151, $"Cannot alter the role '{role}', because it does not exist or you do not have permission.");
        long m = Principal(c, member, null, 15151, $"Cannot drop the principal '{member}', because it does not exist or you do not have permission.");
        Storage.Exec(c, "DELETE FROM __tsql_role_members WHERE role_id = $r AND member_id = $m", ("$r", r), ("$m", m));
    }

    public static void AddServerRole(Executor x, string login, string role)
    {
        x.RequireSysAdmin();
        // Only sysadmin takes effect. Adding a login to any other server role silently does
        // nothing, unlike SQL Server.
        if (!role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase)) return;
        Storage.Exec(x.S.Conn("master"), "UPDATE __tsql_logins SET sysadmin = 1 WHERE name = $n", ("$n", login));
    }

    public static void Grant(Executor x, string text)
    {
        x.RequireSysAdmin();
        var m = Regex.Match(text, @"\bTO\s+(\[(?:[^\]]|\]\])*\]|\w+)", RegexOptions.IgnoreCase);
        string who = m.Success ? m.Groups[1].Value.Trim('[', ']').Replace("]]", "]") : "";
        Storage.Exec(x.S.Conn(), "INSERT INTO __tsql_grants (principal, text) VALUES ($p, $t)", ("$p", who), ("$t", text.Trim()));
        x.S.Server.Log($"[{x.S.Spid}]   recorded (not enforced): {text.Trim()}");
    }

    public static void Drop(Executor x, string kind, string name, bool ifExists)
    {
        x.RequireSysAdmin();
        if (kind == "LOGIN")
        {
            var m = x.S.Conn("master");
            if (Storage.Query(m, "SELECT 1 FROM __tsql_logins WHERE name = $n", ("$n", name)).Count == 0)
            { if (ifExists) return; throw new SqlError(15151, $"Cannot drop the login '{name}', because it does not exist or you do not have permission."); }
            Storage.Exec(m, "DELETE FROM __tsql_logins WHERE name = $n", ("$n", name));
            return;
        }
        var c = x.S.Conn();
        var r = Storage.Query(c, "SELECT principal_id FROM __tsql_principals WHERE name = $n", ("$n", name));
        if (r.Count == 0) { if (ifExists) return; throw new SqlError(15151, $"Cannot drop the {kind.ToLowerInvariant()} '{name}', because it does not exist or you do not have permission."); }
        // Dropping a role first removes its memberships here. SQL Server refuses to drop a role
        // that still has members.
        Storage.Exec(c, "DELETE FROM __tsql_role_members WHERE role_id = $i OR member_id = $i", ("$i", r[0][0]));
        Storage.Exec(c, "DELETE FROM __tsql_principals WHERE principal_id = $i", ("$i", r[0][0]));
    }
}
