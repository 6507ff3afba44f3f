// Stand-in for SQL Server, used because no SQL Server can be had here.
// Turns T-SQL syntax trees into SQLite SQL, resolving names against the catalog and inferring
// the T-SQL type of every expression (for result metadata, '+' as concat or add, comparisons
// of text with numbers, case-insensitive text).
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A FROM item as the translator sees it: the alias it answers to and its columns.</summary>
public sealed class Source
{
    public string Name = "", SqlAlias = "";
    public string? TableName;
    public List<ColumnInfo> Cols = new();
}

public sealed class Scope
{
    public List<Source> Sources = new();
    public Scope? Parent;
    public List<(ColumnInfo Col, string SqlName)>? Outputs;
    public bool Unqualified;
}

public sealed record QResult(string Sql, List<ColumnInfo> Cols, List<string> SqlNames);

public sealed class Translator
{
    readonly Executor _x;
    public readonly Dictionary<string, object?> Params = new();
    readonly Dictionary<string, List<ColumnInfo>> _ctes = new(StringComparer.OrdinalIgnoreCase);

    public static readonly SqlType NullType = new("null");
    public const string CI = " COLLATE TSQL_CI";

    public Translator(Executor x) { _x = x; }
    public Executor Executor => _x;

    public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    public static string Str(string s) => "'" + s.Replace("'", "''") + "'";

    public string Param(object? v)
    {
        var name = "$p" + Params.Count;
        Params[name] = v;
        return name;
    }

    public static string Literal(object? v) => v switch
    {
        null => "NULL",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => double.IsFinite(d) ? AsReal(d.ToString("R", CultureInfo.InvariantCulture)) : "NULL",
        byte[] b => "X'" + Convert.ToHexString(b) + "'",
        _ => Str(Conv.ToText(v)),
    };
    static string AsReal(string s) => s.Contains('.') || s.Contains('E') ? s : s + ".0";

    static bool Textish(SqlType t) => t.IsString || t.Name == "uniqueidentifier";

    // ---------------------------------------------------------------- queries
    public QResult Query(Select q, Scope? outer, bool forceNames = false)
    {
        var sb = new StringBuilder();
        var added = new List<string>();
        if (q.With.Count > 0)
        {
            sb.Append("WITH ");
            for (int i = 0; i < q.With.Count; i++)
            {
                var cte = q.With[i];
                var r = Query(cte.Q, outer);
                var cols = r.Cols.Select((c, k) => c with { Name = cte.Cols != null && k < cte.Cols.Count ? cte.Cols[k] : c.Name }).ToList();
                _ctes[cte.Name] = cols;
                added.Add(cte.Name);
                if (i > 0) sb.Append(", ");
                sb.Append(Q(cte.Name)).Append('(').Append(string.Join(", ", cols.Select(c => Q(c.Name)))).Append(") AS (").Append(r.Sql).Append(')');
            }
            sb.Append(' ');
        }
        var body = Body(q.Body, outer, q, forceNames);
        foreach (var a in added) _ctes.Remove(a);
        return body with { Sql = sb + body.Sql };
    }

    QResult Body(Query body, Scope? outer, Select? sel, bool forceNames)
    {
        switch (body)
        {
            case SelectCore core: return Core(core, outer, sel, forceNames);
            case ValuesQuery v:
                {
                    var rows = v.Rows.Select(r => r.Select(e => Expr(e, outer ?? new Scope())).ToList()).ToList();
                    var cols = new List<ColumnInfo>();
                    var names = new List<string>();
                    for (int i = 0; i < rows[0].Count; i++)
                    {
                        var t = rows.Select(r => r[i].Type).Aggregate(NullType, (a, b) => SqlType.Higher(a, b));
                        cols.Add(new ColumnInfo("column" + (i + 1), t));
                        names.Add(forceNames ? "_c" + i : "column" + (i + 1));
                    }
                    var sql = "SELECT " + string.Join(", ", names.Select((n, i) => $"\"column{i + 1}\" AS {Q(n)}")) + " FROM (VALUES " +
                        string.Join(", ", rows.Select(r => "(" + string.Join(", ", r.Select(e => e.Sql)) + ")")) + ")";
                    return Finish(new QResult(sql, cols, names), sel, outer);
                }
            case SetOp so:
                {
                    var l = Body(so.L, outer, null, forceNames);
                    var r = Body(so.R, outer, null, forceNames);
                    var cols = l.Cols.Select((c, i) => i < r.Cols.Count ? c with { Type = SqlType.Higher(c.Type, r.Cols[i].Type), Identity = false } : c).ToList();
                    return Finish(new QResult($"SELECT * FROM ({l.Sql}) {so.Op} SELECT * FROM ({r.Sql})", cols, l.SqlNames), sel, outer);
                }
        }
        throw new SqlError(40000, "Unsupported query form.");
    }

    /// <summary>ORDER BY / OFFSET over a compound or VALUES query: wraps it and orders by output columns.</summary>
    QResult Finish(QResult r, Select? sel, Scope? outer)
    {
        if (sel == null || sel.OrderBy.Count == 0 && sel.Offset == null) return r;
        var scope = new Scope { Parent = outer, Outputs = r.Cols.Select((c, i) => (c, r.SqlNames[i])).ToList() };
        var sb = new StringBuilder("SELECT * FROM (").Append(r.Sql).Append(')');
        AppendOrderLimit(sb, sel, null, scope);
        return r with { Sql = sb.ToString() };
    }

    void AppendOrderLimit(StringBuilder sb, Select? sel, Expr? top, Scope scope)
    {
        if (sel != null && sel.OrderBy.Count > 0)
        {
            sb.Append(" ORDER BY ");
            sb.Append(string.Join(", ", sel.OrderBy.Select(o =>
            {
                if (o.E is Lit { Value: long pos } && scope.Outputs != null && pos >= 1 && pos <= scope.Outputs.Count) return pos + (o.Desc ? " DESC" : "");
                var (s, t) = Expr(o.E, scope);
                return s + (Textish(t) ? CI : "") + (o.Desc ? " DESC" : "");
            })));
        }
        string? limit = null, offset = null;
        if (top != null) limit = Expr(top, scope).Sql;
        if (sel?.Fetch != null) limit = Expr(sel.Fetch, scope).Sql;
        if (sel?.Offset != null) offset = Expr(sel.Offset, scope).Sql;
        if (limit != null || offset != null) sb.Append(" LIMIT ").Append(limit ?? "-1");
        if (offset != null) sb.Append(" OFFSET ").Append(offset);
    }

    QResult Core(SelectCore c, Scope? outer, Select? sel, bool forceNames)
    {
        var scope = new Scope { Parent = outer };
        string? from = c.From != null ? Src(c.From, scope) : null;
        var items = new List<(string Sql, ColumnInfo Col)>();
        foreach (var it in c.Items)
        {
            if (it.Star)
            {
                var srcs = it.StarOf == null ? scope.Sources : scope.Sources.Where(s => s.Name.Equals(it.StarOf, StringComparison.OrdinalIgnoreCase)).ToList();
                if (srcs.Count == 0) throw new SqlError(it.StarOf == null ? 263 : 4104, it.StarOf == null ? "Must specify table to select from." : $"The multi-part identifier \"{it.StarOf}.*\" could not be bound.");
                foreach (var s in srcs) foreach (var col in s.Cols) items.Add(($"{s.SqlAlias}.{Q(col.Name)}", col));
                continue;
            }
            if (it.E is ColRef { Star: false } cr)
            {
                var (sql, col) = Resolve(cr, scope);
                items.Add((sql, col with { Name = it.Alias ?? col.Name }));
                continue;
            }
            var (esql, et) = Expr(it.E!, scope);
            items.Add((esql, new ColumnInfo(it.Var ?? it.Alias ?? "", et)));
        }
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < items.Count; i++)
        {
            var n = items[i].Col.Name;
            names.Add(forceNames || n == "" || !seen.Add(n) ? "_c" + i : n);
        }
        var sb = new StringBuilder("SELECT ");
        if (c.Distinct) sb.Append("DISTINCT ");
        sb.Append(string.Join(", ", items.Select((it, i) => it.Sql + " AS " + Q(names[i]))));
        if (from != null) sb.Append(" FROM ").Append(from);
        if (c.Where != null) sb.Append(" WHERE ").Append(Cond(c.Where, scope));
        if (c.GroupBy.Count > 0)
            sb.Append(" GROUP BY ").Append(string.Join(", ", c.GroupBy.Select(g => { var (s, t) = Expr(g, scope); return Textish(t) ? s + CI : s; })));
        if (c.Having != null) sb.Append(" HAVING ").Append(Cond(c.Having, scope));
        var cols = items.Select(i => i.Col).ToList();
        scope.Outputs = cols.Select((col, i) => (col, names[i])).ToList();
        // SQL Server accepts TOP (n) PERCENT and returns that share of the rows. Here any TOP with
        // PERCENT raises error 40000 before the ORDER BY and LIMIT are built, so the query never
        // runs.
        if (c.Top != null && c.Percent) throw new SqlError(40000, "TOP ... PERCENT is not supported by the SQL Server stand-in.");
        AppendOrderLimit(sb, sel, c.Top, scope);
        return new QResult(sb.ToString(), cols, names);
    }

    // ---------------------------------------------------------------- FROM
    public string Src(TableSrc t, Scope scope)
    {
        switch (t)
        {
            case NamedSrc n: return Named(n, scope);
            case SubSrc s:
                {
                    var r = Query(s.Q, scope.Parent);
                    string alias = s.Alias ?? throw new SqlError(102, "A derived table needs an alias.", 15);
                    var cols = new List<ColumnInfo>();
                    var sel = new List<string>();
                    for (int i = 0; i < r.Cols.Count; i++)
                    {
                        string name = s.Cols != null && i < s.Cols.Count ? s.Cols[i] : r.Cols[i].Name;
                        if (name == "") throw new SqlError(8155, $"No column name was specified for column {i + 1} of '{alias}'.");
                        cols.Add(r.Cols[i] with { Name = name });
                        sel.Add($"{Q(r.SqlNames[i])} AS {Q(name)}");
                    }
                    scope.Sources.Add(new Source { Name = alias, SqlAlias = Q(alias), Cols = cols });
                    return $"(SELECT {string.Join(", ", sel)} FROM ({r.Sql})) AS {Q(alias)}";
                }
            case FuncSrc f: return FuncSource(f, scope);
            case JoinSrc j:
                {
                    var l = Src(j.L, scope);
                    var r = Src(j.R, scope);
                    if (j.Kind == "CROSS") return $"{l} CROSS JOIN {r}";
                    return $"{l} {j.Kind} JOIN {r} ON {Cond(j.On!, scope)}";
                }
            case PivotSrc p: return Pivot(p, scope);
        }
        throw new SqlError(40000, "Unsupported table source.");
    }

    string Named(NamedSrc n, Scope scope)
    {
        string name = n.Name, alias = n.Alias ?? name;
        var src = new Source { Name = alias, TableName = name, SqlAlias = Q(alias) };
        scope.Sources.Add(src);
        string schema = n.Parts.Length >= 2 ? n.Parts[^2] : "";
        string db = n.Parts.Length >= 3 && n.Parts[^3] != "" ? n.Parts[^3] : _x.S.Db;
        if (name.StartsWith('@') || name.StartsWith('#'))
        {
            var def = _x.TableVar(name);
            src.Cols = def.Columns.Select(c => new ColumnInfo(c.Name, c.SqlType, c.Nullable, c.Identity)).ToList();
            return $"temp.{Q(_x.TempName(name))} AS {Q(alias)}";
        }
        if (n.Parts.Length == 1 && _ctes.TryGetValue(name, out var cteCols)) { src.Cols = cteCols; return $"{Q(name)} AS {Q(alias)}"; }
        if (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
        {
            var (tmp, cols) = SysViews.Materialize(_x.S, db, schema, name);
            src.Cols = cols;
            return $"temp.{Q(tmp)} AS {Q(alias)}";
        }
        if (!db.Equals(_x.S.Db, StringComparison.OrdinalIgnoreCase))
            throw new SqlError(40000, $"The SQL Server stand-in cannot reach tables of another database ({db}.{name}).");
        var cat = _x.S.Cat();
        if (cat.Tables.TryGetValue(name, out var tb))
        {
            src.Cols = tb.Def.Columns.Select(c => new ColumnInfo(c.Name, c.SqlType, c.Nullable, c.Identity)).ToList();
            return $"{Q(tb.Def.Name)} AS {Q(alias)}";
        }
        if (cat.Views.TryGetValue(name, out var view))
        {
            var vs = (CreateProcStmt)new Parser(view.Text).ParseBatch()[0];
            var r = Query(vs.ViewQuery!, null);
            src.Cols = r.Cols.Select((c, i) => c with { Name = r.SqlNames[i] }).ToList();
            return $"({r.Sql}) AS {Q(alias)}";
        }
        throw new SqlError(208, $"Invalid object name '{string.Join(".", n.Parts.Where(p => p != ""))}'.");
    }

    string FuncSource(FuncSrc f, Scope scope)
    {
        string alias = f.Alias ?? f.Name;
        // SQL Server also has built-in table-valued functions such as OPENJSON and user-defined
        // ones. Here every function in FROM other than STRING_SPLIT is rejected with error 208.
        if (!f.Name.Equals("STRING_SPLIT", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(208, $"Invalid object name '{f.Name}' (table-valued functions other than STRING_SPLIT are not supported by the stand-in).");
        var text = _x.Eval(f.Args[0]);
        var sep = Conv.ToText(_x.Eval(f.Args[1]));
        // Both arguments are evaluated once, here, and the pieces become literal VALUES rows. SQL
        // Server requires a single-character separator and raises an error otherwise. Here the
        // separator goes straight to String.Split, so a longer separator splits on the whole
        // string instead of failing. A NULL input gives the empty table built below, as in SQL
        // Server.
        var parts = text == null ? new string[0] : Conv.ToText(text).Split(sep);
        scope.Sources.Add(new Source { Name = alias, SqlAlias = Q(alias), Cols = new() { new("value", SqlType.NVarMax) } });
        if (parts.Length == 0) return $"(SELECT NULL AS \"value\" WHERE 0) AS {Q(alias)}";
        return $"(SELECT \"column1\" AS \"value\" FROM (VALUES {string.Join(", ", parts.Select(p => "(" + Str(p) + ")"))})) AS {Q(alias)}";
    }

    string Pivot(PivotSrc p, Scope scope)
    {
        var inner = new Scope { Parent = scope.Parent };
        string isql = Src(p.Src, inner);
        var all = inner.Sources.SelectMany(s => s.Cols.Select(c => (s, c))).ToList();
        (Source s, ColumnInfo c) Find(string n) => all.FirstOrDefault(x => x.c.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) is var f && f.c != null ? f : throw new SqlError(207, $"Invalid column name '{n}'.");
        var val = Find(p.ValueCol); var forc = Find(p.ForCol);
        var groups = all.Where(x => x != val && x != forc).ToList();
        string agg = p.Agg.ToUpperInvariant();
        var aggType = agg is "COUNT" ? SqlType.Int : agg is "COUNT_BIG" ? SqlType.BigInt : val.c.Type;
        var sel = groups.Select(g => $"{g.s.SqlAlias}.{Q(g.c.Name)} AS {Q(g.c.Name)}").ToList();
        foreach (var v in p.Values)
        {
            string lit = forc.c.Type.IsNumeric && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? v : Str(v) + CI;
            sel.Add($"{agg}(CASE WHEN {forc.s.SqlAlias}.{Q(forc.c.Name)} = {lit} THEN {val.s.SqlAlias}.{Q(val.c.Name)} END) AS {Q(v)}");
        }
        string alias = p.Alias ?? "pvt";
        var cols = groups.Select(g => g.c).Concat(p.Values.Select(v => new ColumnInfo(v, aggType))).ToList();
        scope.Sources.Add(new Source { Name = alias, SqlAlias = Q(alias), Cols = cols });
        var gb = groups.Count > 0 ? " GROUP BY " + string.Join(", ", groups.Select(g => $"{g.s.SqlAlias}.{Q(g.c.Name)}")) : "";
        return $"(SELECT {string.Join(", ", sel)} FROM {isql}{gb}) AS {Q(alias)}";
    }

    // ---------------------------------------------------------------- names
    public (string Sql, ColumnInfo Col) Resolve(ColRef c, Scope s)
    {
        var parts = c.Parts.Where(p => p != "").ToArray();
        string name = parts[^1];
        string? qual = parts.Length >= 2 ? parts[^2] : null;
        for (var sc = s; sc != null; sc = sc.Parent)
        {
            if (qual == null && sc.Outputs != null)
            {
                var o = sc.Outputs.FirstOrDefault(x => x.Col.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (o.Col != null) return (Q(o.SqlName), o.Col);
            }
            (string, ColumnInfo)? found = null;
            foreach (var src in sc.Sources)
            {
                if (qual != null && !src.Name.Equals(qual, StringComparison.OrdinalIgnoreCase) && !(src.TableName != null && src.TableName.Equals(qual, StringComparison.OrdinalIgnoreCase) && src.Name == src.TableName)) continue;
                var col = src.Cols.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (col == null) continue;
                if (found != null) throw new SqlError(209, $"Ambiguous column name '{name}'.");
                found = (sc.Unqualified ? Q(col.Name) : $"{src.SqlAlias}.{Q(col.Name)}", col);
                if (qual != null) break;
            }
            if (found != null) return found.Value;
        }
        if (qual != null && !s.Sources.Any(x => x.Name.Equals(qual, StringComparison.OrdinalIgnoreCase)) && (s.Parent == null || true))
        {
            bool anySrc = false;
            for (var sc = s; sc != null; sc = sc.Parent) anySrc |= sc.Sources.Any(x => x.Name.Equals(qual, StringComparison.OrdinalIgnoreCase) || x.TableName?.Equals(qual, StringComparison.OrdinalIgnoreCase) == true);
            if (!anySrc) throw new SqlError(4104, $"The multi-part identifier \"{string.Join(".", parts)}\" could not be bound.");
        }
        throw new SqlError(207, $"Invalid column name '{name}'.");
    }

    // ---------------------------------------------------------------- expressions
    public string Cond(Expr e, Scope s) => Expr(e, s).Sql;

    public (string Sql, SqlType Type) Expr(Expr e, Scope s)
    {
        switch (e)
        {
            case Lit l: return (l.Value is string ? Str((string)l.Value) : Literal(l.Value), l.Value == null ? NullType : l.Type);
            case VarRef v: return Var(v.Name);
            case ColRef c:
                {
                    if (c.Star) throw new SqlError(102, "Incorrect syntax near '*'.", 15);
                    var (sql, col) = Resolve(c, s);
                    return (sql, col.Type);
                }
            case Unary u:
                {
                    var (x, t) = Expr(u.E, s);
                    return u.Op switch { "NOT" => ($"(NOT {x})", SqlType.Bit), "~" => ($"(~{x})", t), _ => ($"(-{(t.IsString ? Num(x, SqlType.Float) : x)})", t.IsString ? SqlType.Float : t) };
                }
            case Binary b: return BinaryExpr(b, s);
            case Between bt:
                {
                    var a = Expr(bt.E, s); var lo = Expr(bt.Lo, s); var hi = Expr(bt.Hi, s);
                    var t = SqlType.Higher(SqlType.Higher(a.Type, lo.Type), hi.Type);
                    string x = Coerce(a, t), l = Coerce(lo, t), h = Coerce(hi, t);
                    bool ci = Textish(a.Type) && Textish(lo.Type) && Textish(hi.Type);
                    return ($"({x}{(ci ? CI : "")} {(bt.Not ? "NOT " : "")}BETWEEN {l} AND {h})", SqlType.Bit);
                }
            case InList il:
                {
                    var a = Expr(il.E, s);
                    string not = il.Not ? "NOT " : "";
                    if (il.Sub != null)
                    {
                        var r = Query(il.Sub, s);
                        var t = r.Cols[0].Type;
                        string lhs = Textish(a.Type) && Textish(t) ? a.Sql + CI : a.Type.IsString && t.IsNumeric ? Num(a.Sql, t) : a.Sql;
                        return ($"({lhs} {not}IN (SELECT {Q(r.SqlNames[0])} FROM ({r.Sql})))", SqlType.Bit);
                    }
                    var items = il.List!.Select(x => Expr(x, s)).ToList();
                    var tt = items.Aggregate(a.Type, (acc, x) => SqlType.Higher(acc, x.Type));
                    bool ci = Textish(a.Type) && items.All(x => Textish(x.Type) || x.Type == NullType);
                    return ($"({Coerce(a, tt)}{(ci ? CI : "")} {not}IN ({string.Join(", ", items.Select(x => Coerce(x, tt)))}))", SqlType.Bit);
                }
            case Like lk:
                {
                    var a = Expr(lk.E, s); var p = Expr(lk.Pattern, s);
                    string esc = lk.Escape != null ? ", " + Expr(lk.Escape, s).Sql : "";
                    return ($"({(lk.Not ? "NOT " : "")}tsql_like({a.Sql}, {p.Sql}{esc}))", SqlType.Bit);
                }
            case IsNull n: return ($"({Expr(n.E, s).Sql} IS {(n.Not ? "NOT " : "")}NULL)", SqlType.Bit);
            case Exists ex: return ($"(EXISTS ({Query(ex.Sub, s).Sql}))", SqlType.Bit);
            case SubqueryExpr sq:
                {
                    var r = Query(sq.Sub, s);
                    return ($"(SELECT {Q(r.SqlNames[0])} FROM ({r.Sql}))", r.Cols[0].Type);
                }
            case Case c: return CaseExpr(c, s);
            case CastExpr ce: return Cast(ce, s);
            case Func f: return Functions.Translate(this, f, s);
            case Collate co:
                {
                    var (x, t) = Expr(co.E, s);
                    bool cs = co.Name.Contains("_CS", StringComparison.OrdinalIgnoreCase) || co.Name.Contains("BIN", StringComparison.OrdinalIgnoreCase);
                    return ($"({x} COLLATE {(cs ? "BINARY" : "TSQL_CI")})", t);
                }
            case DefaultExpr: throw new SqlError(102, "Incorrect syntax near the keyword 'DEFAULT'.", 15);
        }
        throw new SqlError(40000, "Unsupported expression.");
    }

    (string, SqlType) Var(string name)
    {
        if (name.StartsWith("@@"))
        {
            var (v, t) = _x.SystemVar(name);
            return (Literal(v), t);
        }
        var var = _x.GetVar(name);
        if (var.Table != null) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
        return (Param(var.Value), var.Type);
    }

    public static string Num(string sql, SqlType t) =>
        $"tsql_num({sql}, '{(t.IsInteger ? t.Name : t.Name == "bit" ? "int" : t.IsExact ? "decimal" : "float")}')";

    /// <summary>Converts an operand to the type it meets in a comparison, as SQL Server's precedence rules do.</summary>
    string Coerce((string Sql, SqlType Type) a, SqlType target)
    {
        if (a.Type == NullType || a.Type.IsVariant || target.IsVariant) return a.Sql;
        if (a.Type.IsString && target.IsNumeric) return Num(a.Sql, target);
        if (a.Type.IsString && target.IsDate) return $"tsql_cast({a.Sql}, '{target}', 0, 0)";
        if (a.Type.IsString && target.Name == "uniqueidentifier") return $"tsql_cast({a.Sql}, 'uniqueidentifier', 0, 0)";
        if (a.Type.Name == "bit" && target.IsNumeric && target.Name != "bit") return a.Sql;
        return a.Sql;
    }

    (string, SqlType) BinaryExpr(Binary b, Scope s)
    {
        if (b.Op is "AND" or "OR") return ($"({Cond(b.L, s)} {b.Op} {Cond(b.R, s)})", SqlType.Bit);
        var l = Expr(b.L, s); var r = Expr(b.R, s);
        if (b.Op is "=" or "<>" or "<" or ">" or "<=" or ">=")
        {
            var t = SqlType.Higher(l.Type, r.Type);
            bool ci = Textish(l.Type) && Textish(r.Type) || Textish(l.Type) && r.Type == NullType || Textish(r.Type) && l.Type == NullType;
            return ($"({Coerce(l, t)} {b.Op} {Coerce(r, t)}{(ci ? CI : "")})", SqlType.Bit);
        }
        if (b.Op == "+")
        {
            bool ls = l.Type.IsString || l.Type == NullType, rs = r.Type.IsString || r.Type == NullType;
            if (ls && rs && (l.Type.IsString || r.Type.IsString))
                return ($"({l.Sql} || {r.Sql})", ConcatType(l.Type, r.Type));
            if (l.Type.IsVariant || r.Type.IsVariant) return ($"tsql_add({l.Sql}, {r.Sql})", SqlType.Variant);
            if (l.Type.IsDate && r.Type.IsNumeric) return ($"tsql_dateadd('day', {r.Sql}, {l.Sql})", l.Type);
            if (r.Type.IsDate && l.Type.IsNumeric) return ($"tsql_dateadd('day', {l.Sql}, {r.Sql})", r.Type);
        }
        if (b.Op == "-" && l.Type.IsDate && r.Type.IsNumeric) return ($"tsql_dateadd('day', -({r.Sql}), {l.Sql})", l.Type);
        var rt = ArithType(b.Op, l.Type, r.Type);
        string ls2 = l.Type.IsString ? Num(l.Sql, rt) : l.Sql, rs2 = r.Type.IsString ? Num(r.Sql, rt) : r.Sql;
        return b.Op switch
        {
            "/" => ($"tsql_div({ls2}, {rs2}, {(rt.IsInteger ? 1 : 0)})", rt),
            "%" => ($"tsql_mod({ls2}, {rs2})", rt),
            "^" => ($"(({ls2} | {rs2}) - ({ls2} & {rs2}))", rt),
            _ => ($"({ls2} {b.Op} {rs2})", rt),
        };
    }

    static SqlType ConcatType(SqlType a, SqlType b)
    {
        bool uni = a.IsUnicode || b.IsUnicode;
        int la = a.Length, lb = b.Length;
        int len = la == -1 || lb == -1 ? -1 : la + lb;
        if (len > (uni ? 4000 : 8000)) len = -1;
        return new SqlType(uni ? "nvarchar" : "varchar", len == 0 ? -1 : len);
    }

    static (int P, int S) PS(SqlType t) => t.Name switch
    {
        "tinyint" => (3, 0), "smallint" => (5, 0), "int" => (10, 0), "bigint" => (19, 0), "bit" => (1, 0),
        "money" => (19, 4), "smallmoney" => (10, 4), _ => (t.Precision == 0 ? 18 : t.Precision, t.Scale),
    };

    /// <summary>Result type of arithmetic, with SQL Server's precision and scale rules for decimals.</summary>
    static SqlType ArithType(string op, SqlType a, SqlType b)
    {
        if (a == NullType) a = b; if (b == NullType) b = a;
        if (a.IsString) a = b.IsString ? SqlType.Float : b;
        if (b.IsString) b = a;
        var h = SqlType.Higher(a, b);
        if (h.Name is "float" or "real" || !(h.IsExact || h.Name == "bit")) return h;
        if (a.IsInteger && b.IsInteger || h.Name == "bit") return h.Name == "bit" ? SqlType.Int : h;
        var (p1, s1) = PS(a); var (p2, s2) = PS(b);
        int p, sc;
        switch (op)
        {
            case "*": p = p1 + p2 + 1; sc = s1 + s2; break;
            case "/": sc = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + sc; break;
            default: sc = Math.Max(s1, s2); p = Math.Max(p1 - s1, p2 - s2) + sc + 1; break;
        }
        if (p > 38) { int intDigits = p - sc; sc = Math.Max(Math.Min(sc, 6), 38 - intDigits); p = 38; if (sc < 0) sc = 0; }
        return new SqlType("decimal", 0, p, Math.Min(sc, p));
    }

    (string, SqlType) CaseExpr(Case c, Scope s)
    {
        var sb = new StringBuilder("CASE");
        var op = c.Operand != null ? Expr(c.Operand, s) : default;
        var type = NullType;
        foreach (var (w, th) in c.Whens)
        {
            string cond;
            if (c.Operand != null)
            {
                var wv = Expr(w, s);
                var t = SqlType.Higher(op.Type, wv.Type);
                cond = $"({Coerce(op, t)} = {Coerce(wv, t)}{(Textish(op.Type) && Textish(wv.Type) ? CI : "")})";
            }
            else cond = Cond(w, s);
            var tv = Expr(th, s);
            type = SqlType.Higher(type, tv.Type);
            sb.Append(" WHEN ").Append(cond).Append(" THEN ").Append(tv.Sql);
        }
        if (c.Else != null) { var ev = Expr(c.Else, s); type = SqlType.Higher(type, ev.Type); sb.Append(" ELSE ").Append(ev.Sql); }
        sb.Append(" END");
        return (sb.ToString(), type);
    }

    (string, SqlType) Cast(CastExpr c, Scope s)
    {
        int style = c.Style is Lit { Value: long st } ? (int)st : 0;
        if (c.E is Lit lit)
        {
            var v = Conv.To(lit.Value, c.Type, c.Try, style);
            return (v is string str ? Str(str) : Literal(v), c.Type);
        }
        var (x, t) = Expr(c.E, s);
        if (c.Type.IsString && t.IsString && (c.Type.Length == -1 || t.Length > 0 && t.Length <= c.Type.Length)) return (x, c.Type);
        if (c.Type.IsInteger && t.IsInteger || c.Type == t && !c.Type.IsString && !c.Type.IsExact) return (x, c.Type);
        return ($"tsql_cast({x}, '{c.Type}', {(c.Try ? 1 : 0)}, {style})", c.Type);
    }

    /// <summary>Wraps a value written to a column so it gets the column's type (and errors as SQL Server would).</summary>
    public static string Assign(string sql, SqlType from, SqlType to)
    {
        if (from == NullType || sql == "NULL") return sql;
        if (to.IsInteger && from.IsInteger && PS(from).P <= PS(to).P) return sql;
        if (to.Name == from.Name && !to.IsString && !to.IsExact) return sql;
        if (to.IsString && from.IsString && to.Length == -1) return sql;
        return $"tsql_assign({sql}, '{to}')";
    }
}
