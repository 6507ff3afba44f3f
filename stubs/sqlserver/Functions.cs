// Stand-in for SQL Server, used because no SQL Server can be had here.
// T-SQL built-in functions: how each call is written in SQLite, and the SQLite functions
// (named tsql_*) and collation (TSQL_CI, case-insensitive like SQL_Latin1_General_CP1_CI_AS)
// registered on every connection.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class Functions
{
    static readonly CompareInfo Cmp = CultureInfo.InvariantCulture.CompareInfo;
    const CompareOptions CiOpts = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
    static readonly ConcurrentDictionary<string, SqlType> Types = new();
    static readonly ConcurrentDictionary<(string, string), Regex> Likes = new();

    public static int CompareCi(string a, string b) => Cmp.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CiOpts);

    public static void RegisterCollation(SqliteConnection c) => c.CreateCollation("TSQL_CI", CompareCi);

    static SqlType TypeOf(string text) => Types.GetOrAdd(text, t => new Parser(t).ParseType());

    // ---------------------------------------------------------------- translation of calls
    public static (string Sql, SqlType Type) Translate(Translator tr, Func f, Scope s)
    {
        string name = f.Name.Contains('.') ? f.Name[(f.Name.LastIndexOf('.') + 1)..] : f.Name;
        if (name == "IIF")
            return ($"(CASE WHEN {tr.Cond(f.Args[0], s)} THEN {tr.Expr(f.Args[1], s).Sql} ELSE {tr.Expr(f.Args[2], s).Sql} END)",
                SqlType.Higher(tr.Expr(f.Args[1], s).Type, tr.Expr(f.Args[2], s).Type));
        var a = f.Args.Select(x => tr.Expr(x, s)).ToList();
        string A(int i) => a[i].Sql;
        string All() => string.Join(", ", a.Select(x => x.Sql));
        SqlType T0() => a.Count > 0 && a[0].Type != Translator.NullType ? a[0].Type : SqlType.Int;
        string dist = f.Distinct ? "DISTINCT " : "";
        (string, SqlType) Call(string fn, SqlType t) => ($"{fn}({All()})", t);

        if (f.Over != null) return Window(tr, f, name, a, s);
        switch (name)
        {
            case "COUNT": return (f.Star ? "count(*)" : $"count({dist}{A(0)})", SqlType.Int);
            case "COUNT_BIG": return (f.Star ? "count(*)" : $"count({dist}{A(0)})", SqlType.BigInt);
            case "SUM": return ($"sum({dist}{A(0)})", SumType(T0()));
            case "AVG":
                return T0().IsInteger ? ($"CAST(avg({dist}{A(0)}) AS INTEGER)", T0())
                    : ($"avg({dist}{A(0)})", T0().IsExact ? new SqlType("decimal", 0, 38, Math.Max(6, T0().Scale)) : SqlType.Float);
            case "MIN": case "MAX": return ($"{name.ToLowerInvariant()}({A(0)})", T0());
            case "STRING_AGG": return ($"group_concat({A(0)}, {A(1)})", SqlType.NVarMax);
            case "ISNULL": return ($"ifnull({A(0)}, {A(1)})", a[0].Type == Translator.NullType ? a[1].Type : a[0].Type);
            case "COALESCE": return ($"coalesce({All()})", a.Aggregate(Translator.NullType, (t, x) => SqlType.Higher(t, x.Type)));
            case "NULLIF": return ($"nullif({A(0)}, {A(1)})", T0());
            case "LEN": return Call("tsql_len", SqlType.Int);
            case "DATALENGTH": return ($"tsql_datalength({A(0)}, {(a[0].Type.IsUnicode ? 2 : 1)})", SqlType.Int);
            case "UPPER": case "LOWER": return Call("tsql_" + name.ToLowerInvariant(), T0().IsString ? T0() : SqlType.NVarMax);
            case "LTRIM": case "RTRIM": case "TRIM":
                return a.Count == 1 ? ($"{name.ToLowerInvariant()}({A(0)}, ' ')", T0()) : ($"{name.ToLowerInvariant()}({A(0)}, {A(1)})", T0());
            case "SUBSTRING": return Call("tsql_substring", T0().IsString ? T0() : SqlType.NVarMax);
            case "LEFT": case "RIGHT": return Call("tsql_" + name.ToLowerInvariant(), T0().IsString ? T0() : SqlType.NVarMax);
            // REPLACE always matches case-insensitively in this stub. SQL Server follows the
            // collation of the input, so under a case-sensitive collation it matches only the
            // exact case.
            case "REPLACE": return Call("tsql_replace", T0().IsUnicode || a.Any(x => x.Type.IsUnicode) ? SqlType.NVarMax : SqlType.VarMax);
            case "CHARINDEX": return Call("tsql_charindex", SqlType.Int);
            case "CONCAT": return Call("tsql_concat", SqlType.NVarMax);
            case "QUOTENAME": return Call("tsql_quotename", new SqlType("nvarchar", 258));
            case "CHAR": case "NCHAR": return ($"char({A(0)})", new SqlType(name == "CHAR" ? "char" : "nchar", 1));
            case "ASCII": case "UNICODE": return ($"unicode({A(0)})", SqlType.Int);
            case "ABS": return ($"abs({A(0)})", T0());
            case "SIGN": return ($"sign({A(0)})", T0());
            case "ROUND": return Call("tsql_round", T0().IsString ? SqlType.Float : T0());
            case "FLOOR": case "CEILING":
                return Call("tsql_" + name.ToLowerInvariant(), T0().IsExact && !T0().IsInteger ? T0() with { Scale = 0 } : T0());
            case "GETDATE": case "CURRENT_TIMESTAMP": return (Translator.Str(DateTime.Now.ToString(Conv.DtFormat, Conv.Inv)), SqlType.DateTime);
            case "GETUTCDATE": return (Translator.Str(DateTime.UtcNow.ToString(Conv.DtFormat, Conv.Inv)), SqlType.DateTime);
            case "SYSDATETIME": return (Translator.Str(DateTime.Now.ToString(Conv.DtFormat, Conv.Inv)), SqlType.DateTime2);
            case "SYSUTCDATETIME": return (Translator.Str(DateTime.UtcNow.ToString(Conv.DtFormat, Conv.Inv)), SqlType.DateTime2);
            // NEWSEQUENTIALID yields a random GUID here, the same as NEWID. SQL Server accepts it
            // only in a DEFAULT constraint and generates increasing values.
            case "NEWID": case "NEWSEQUENTIALID": return ("tsql_newid()", SqlType.Guid);
            case "DATEADD": return (Call("tsql_dateadd", SqlType.DateTime).Item1, a[2].Type.IsDate ? a[2].Type : SqlType.DateTime);
            case "DATEDIFF": return Call("tsql_datediff", SqlType.Int);
            case "DATEPART": return Call("tsql_datepart", SqlType.Int);
            case "YEAR": case "MONTH": case "DAY": return ($"tsql_datepart('{name.ToLowerInvariant()}', {A(0)})", SqlType.Int);
            case "ISNUMERIC": return Call("tsql_isnumeric", SqlType.Int);
            case "OBJECT_ID": return Call("tsql_object_id", SqlType.Int);
            case "OBJECT_NAME": return Call("tsql_object_name", SqlType.Sysname);
            case "DB_NAME": return Call("tsql_db_name", SqlType.Sysname);
            // SCHEMA_NAME gives 'dbo' for any argument in this stub. SQL Server looks the schema
            // up by id, gives the caller's default schema when there is no argument, and gives
            // NULL for an unknown id.
            case "SCHEMA_NAME": return ("'dbo'", SqlType.Sysname);
            // SCHEMA_ID gives 1 for any argument here. SQL Server gives the id of the named schema
            // and NULL when no such schema exists.
            case "SCHEMA_ID": return ("1", SqlType.Int);
            // Any argument to SUSER_SNAME or SUSER_NAME is dropped here, so the current login
            // always comes back. SQL Server looks up the given sid or id.
            case "SUSER_SNAME": case "SUSER_NAME": case "ORIGINAL_LOGIN": return ("tsql_suser_sname()", SqlType.Sysname);
            // Any argument to USER_NAME is dropped here, so it always describes the current
            // session. SQL Server looks up the given database user id.
            case "USER_NAME": case "CURRENT_USER": return ("tsql_user_name()", SqlType.Sysname);
            case "IS_SRVROLEMEMBER": return Call("tsql_is_srvrolemember", SqlType.Int);
            case "SERVERPROPERTY": return Call("tsql_serverproperty", SqlType.Variant);
            case "SCOPE_IDENTITY": return (Translator.Literal(tr.Executor.S.ScopeIdentity), SqlType.Decimal38);
            case "ERROR_MESSAGE": return (Translator.Literal(tr.Executor.CaughtError?.Message), new SqlType("nvarchar", 4000));
            case "ERROR_NUMBER": return (Translator.Literal((long?)tr.Executor.CaughtError?.Number), SqlType.Int);
            case "ERROR_SEVERITY": return (Translator.Literal((long?)tr.Executor.CaughtError?.Class), SqlType.Int);
            case "ERROR_STATE": return (Translator.Literal((long?)tr.Executor.CaughtError?.State), SqlType.Int);
        }
        throw new SqlError(195, $"'{name}' is not a recognized built-in function name.", 15);
    }

    static SqlType SumType(SqlType t) => t.Name switch
    {
        "tinyint" or "smallint" or "int" or "bit" => SqlType.Int, "bigint" => SqlType.BigInt,
        "decimal" or "numeric" => new("decimal", 0, 38, t.Scale), "money" or "smallmoney" => new("money"), _ => SqlType.Float,
    };

    static (string, SqlType) Window(Translator tr, Func f, string name, List<(string Sql, SqlType Type)> a, Scope s)
    {
        var o = f.Over!;
        var parts = new List<string>();
        if (o.PartitionBy.Count > 0) parts.Add("PARTITION BY " + string.Join(", ", o.PartitionBy.Select(e => tr.Expr(e, s).Sql)));
        if (o.OrderBy.Count > 0) parts.Add("ORDER BY " + string.Join(", ", o.OrderBy.Select(x => { var (q, t) = tr.Expr(x.E, s); return q + (t.IsString ? Translator.CI : "") + (x.Desc ? " DESC" : ""); })));
        if (o.Frame != null) parts.Add(o.Frame);
        string over = " OVER (" + string.Join(" ", parts) + ")";
        string args = f.Star ? "*" : string.Join(", ", a.Select(x => x.Sql));
        var t0 = a.Count > 0 ? a[0].Type : SqlType.Int;
        SqlType type = name switch
        {
            "ROW_NUMBER" or "RANK" or "DENSE_RANK" or "NTILE" or "COUNT_BIG" => SqlType.BigInt,
            "COUNT" => SqlType.Int, "SUM" => SumType(t0), "AVG" => t0.IsInteger ? t0 : SqlType.Float, _ => t0,
        };
        string fn = name switch { "COUNT_BIG" => "count", _ => name.ToLowerInvariant() };
        string sql = $"{fn}({(f.Distinct ? "DISTINCT " : "")}{args}){over}";
        if (name == "AVG" && t0.IsInteger) sql = $"CAST({sql} AS INTEGER)";
        return (sql, type);
    }

    // ---------------------------------------------------------------- SQLite functions
    static object Res(object? v) => v ?? DBNull.Value;
    static object? N(object? v) => v is DBNull ? null : v;

    static void F(SqliteConnection c, string name, Func<object?[], object?> fn, bool det = true) =>
        c.CreateFunction<object>(name, args =>
        {
            for (int i = 0; i < args.Length; i++) args[i] = N(args[i]);
            try { return Res(fn(args)); }
            catch (SqlError e) { throw new InvalidOperationException($"TSQL:{e.Number}:{e.Class}:{e.Message}"); }
        }, det);

    static string? S(object? v) => v == null ? null : Conv.ToText(v);
    static long L(object? v) => v is long l ? l : v is double d ? (long)d : Convert.ToInt64(Conv.To(v, SqlType.BigInt));
    static double D(object? v) => v is double d ? d : v is long l ? l : (double)Conv.To(v, SqlType.Float)!;

    public static void Register(SqliteConnection c, Session session)
    {
        F(c, "tsql_num", a =>
        {
            if (a[0] is not string) return a[0];
            var kind = (string)a[1]!;
            return kind == "float" ? Conv.To(a[0], SqlType.Float) : kind == "decimal" ? Conv.To(a[0], new SqlType("decimal", 0, 38, 10)) : Conv.To(a[0], SqlType.From(kind));
        });
        F(c, "tsql_cast", a => Conv.To(a[0], TypeOf((string)a[1]!), a.Length > 2 && L(a[2]) != 0, a.Length > 3 ? (int)L(a[3]) : 0));
        F(c, "tsql_assign", a =>
        {
            var t = TypeOf((string)a[1]!);
            if (a[0] is string s && t.IsString && t.Length > 0 && s.TrimEnd(' ').Length > t.Length)
                throw new SqlError(8152, "String or binary data would be truncated.");
            return Conv.To(a[0], t);
        });
        F(c, "tsql_like", a => a[0] == null || a[1] == null ? null : LikeRegex(S(a[1])!, a.Length > 2 ? S(a[2]) : null).IsMatch(S(a[0])!) ? 1L : 0L);
        F(c, "tsql_div", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            if (a[1] is long z && z == 0 || a[1] is double dz && dz == 0) throw new SqlError(8134, "Divide by zero error encountered.");
            if (L(a[2]) == 1 && a[0] is long x && a[1] is long y) return x / y;
            return D(a[0]) / D(a[1]);
        });
        F(c, "tsql_mod", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            if (a[1] is long z && z == 0) throw new SqlError(8134, "Divide by zero error encountered.");
            return a[0] is long x && a[1] is long y ? x % y : D(a[0]) % D(a[1]);
        });
        F(c, "tsql_add", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            if (a[0] is string x && a[1] is string y) return x + y;
            if (a[0] is long p && a[1] is long q) return p + q;
            return D(Conv.ToNumber(a[0], SqlType.Float)) + D(Conv.ToNumber(a[1], SqlType.Float));
        });
        F(c, "tsql_len", a => a[0] == null ? null : (long)S(a[0])!.TrimEnd(' ').Length);
        // A value that is neither binary nor a string counts as 8 bytes in this stub. SQL Server
        // gives the storage size of its type, such as 4 for int or 1 for tinyint.
        F(c, "tsql_datalength", a => a[0] == null ? null : a[0] is byte[] b ? b.Length : a[0] is string s ? (long)s.Length * L(a[1]) : 8L);
        F(c, "tsql_upper", a => S(a[0])?.ToUpperInvariant());
        F(c, "tsql_lower", a => S(a[0])?.ToLowerInvariant());
        F(c, "tsql_substring", a =>
        {
            if (a[0] == null || a[1] == null || a[2] == null) return null;
            var s = S(a[0])!; long start = L(a[1]), len = L(a[2]);
            if (len < 0) throw new SqlError(537, "Invalid length parameter passed to the substring function.");
            long from = Math.Max(start, 1), to = Math.Min(start + len, s.Length + 1);
            return to <= from ? "" : s.Substring((int)from - 1, (int)(to - from));
        });
        F(c, "tsql_left", a => a[0] == null || a[1] == null ? null : S(a[0])![..(int)Math.Clamp(L(a[1]), 0, S(a[0])!.Length)]);
        F(c, "tsql_right", a => { if (a[0] == null || a[1] == null) return null; var s = S(a[0])!; int n = (int)Math.Clamp(L(a[1]), 0, s.Length); return s[(s.Length - n)..]; });
        F(c, "tsql_replace", a => a[0] == null || a[1] == null || a[2] == null ? null : S(a[1]) == "" ? S(a[0]) : Regex.Replace(S(a[0])!, Regex.Escape(S(a[1])!), S(a[2])!.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        F(c, "tsql_charindex", a =>
        {
            if (a[0] == null || a[1] == null) return null;
            int start = a.Length > 2 && a[2] != null ? (int)Math.Max(L(a[2]) - 1, 0) : 0;
            var s = S(a[1])!;
            return start > s.Length ? 0L : (long)(Cmp.IndexOf(s, S(a[0])!, start, CiOpts) + 1);
        });
        F(c, "tsql_concat", a => string.Concat(a.Select(x => S(x) ?? "")));
        F(c, "tsql_quotename", a =>
        {
            if (a[0] == null) return null;
            string q = a.Length > 1 ? S(a[1])! : "[";
            // Any quote character other than ' or " gives brackets here. SQL Server also accepts a
            // few other pairs, such as parentheses and braces, returns NULL for any other
            // character, and returns NULL for input longer than 128 characters.
            return q switch { "'" => "'" + S(a[0])!.Replace("'", "''") + "'", "\"" => "\"" + S(a[0])!.Replace("\"", "\"\"") + "\"", _ => "[" + S(a[0])!.Replace("]", "]]") + "]" };
        });
        F(c, "tsql_round", a =>
        {
            if (a[0] == null) return null;
            int n = a.Length > 1 ? (int)L(a[1]) : 0;
            bool trunc = a.Length > 2 && a[2] != null && L(a[2]) != 0;
            if (a[0] is long l && n >= 0) return l;
            decimal m = a[0] is long ll ? ll : (decimal)D(a[0]);
            decimal f = (decimal)Math.Pow(10, n);
            m = trunc ? Math.Truncate(m * f) / f : Math.Round(m * f, MidpointRounding.AwayFromZero) / f;
            return a[0] is long ? (long)m : (double)m;
        });
        F(c, "tsql_floor", a => a[0] == null ? null : a[0] is long ? a[0] : Math.Floor(D(a[0])));
        F(c, "tsql_ceiling", a => a[0] == null ? null : a[0] is long ? a[0] : Math.Ceiling(D(a[0])));
        F(c, "tsql_newid", a => Guid.NewGuid().ToString("D"), det: false);
        F(c, "tsql_dateadd", a =>
        {
            if (a[1] == null || a[2] == null) return null;
            var d = Conv.ParseDate(S(Conv.To(a[2], SqlType.DateTime2))!); long n = L(a[1]);
            d = Part(S(a[0])!) switch
            {
                "year" => d.AddYears((int)n), "quarter" => d.AddMonths((int)n * 3), "month" => d.AddMonths((int)n), "week" => d.AddDays(7 * n),
                "hour" => d.AddHours(n), "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n), "millisecond" => d.AddMilliseconds(n),
                "microsecond" => d.AddTicks(n * 10), "nanosecond" => d.AddTicks(n / 100), _ => d.AddDays(n),
            };
            return d.ToString(Conv.DtFormat, Conv.Inv);
        });
        F(c, "tsql_datediff", a =>
        {
            if (a[1] == null || a[2] == null) return null;
            var x = Conv.ParseDate(S(Conv.To(a[1], SqlType.DateTime2))!); var y = Conv.ParseDate(S(Conv.To(a[2], SqlType.DateTime2))!);
            long Cross(long unit) => y.Ticks / unit - x.Ticks / unit;
            return Part(S(a[0])!) switch
            {
                "year" => (long)(y.Year - x.Year), "quarter" => (long)((y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3),
                "month" => (long)((y.Year - x.Year) * 12 + y.Month - x.Month), "week" => (Cross(TimeSpan.TicksPerDay) + (int)x.DayOfWeek - (int)y.DayOfWeek) / 7,
                "hour" => Cross(TimeSpan.TicksPerHour), "minute" => Cross(TimeSpan.TicksPerMinute), "second" => Cross(TimeSpan.TicksPerSecond),
                "millisecond" => Cross(TimeSpan.TicksPerMillisecond), "microsecond" => Cross(10), _ => Cross(TimeSpan.TicksPerDay),
            };
        });
        F(c, "tsql_datepart", a =>
        {
            if (a[1] == null) return null;
            var d = Conv.ParseDate(S(Conv.To(a[1], SqlType.DateTime2))!);
            // Week and weekday count from Sunday whatever SET DATEFIRST says. SQL Server follows
            // DATEFIRST, whose us_english default is Sunday, as here.
            return Part(S(a[0])!) switch
            {
                "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "week" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
                "weekday" => (int)d.DayOfWeek + 1, "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, "millisecond" => d.Millisecond,
                "microsecond" => (int)(d.Ticks % TimeSpan.TicksPerSecond / 10), "nanosecond" => (int)(d.Ticks % TimeSpan.TicksPerSecond * 100), _ => (long)d.Day,
            } is var r ? Convert.ToInt64(r) : null;
        });
        F(c, "tsql_isnumeric", a => a[0] is long or double ? 1L : a[0] is string s && decimal.TryParse(s.Trim(), NumberStyles.Float | NumberStyles.AllowCurrencySymbol, Conv.Inv, out _) ? 1L : 0L);

        // Functions that answer from the session and the catalog.
        F(c, "tsql_object_id", a =>
        {
            if (a[0] == null) return null;
            var parts = new Parser(S(a[0])!).ParseMultiName();
            string name = parts[^1];
            string db = parts.Length >= 3 && parts[^3] != "" ? parts[^3] : session.Db;
            if (name.StartsWith('#')) return session.TempTables.ContainsKey(name) ? -1000L - Math.Abs(name.GetHashCode() % 100000) : null;
            if (!session.Server.DbExists(db)) return null;
            var cat = session.Cat(db);
            var id = cat.ObjectId(name);
            if (id == null) return null;
            if (a.Length > 1 && a[1] != null)
            {
                string want = S(a[1])!.Trim().ToUpperInvariant();
                var type = cat.ObjectType(name);
                if (type != null && type != want && !(want == "P" && type == "P")) return null;
            }
            return (long)id.Value;
        }, det: false);
        F(c, "tsql_object_name", a =>
        {
            if (a[0] == null) return null;
            long id = L(a[0]); var cat = session.Cat();
            return cat.Tables.Values.Where(t => t.Id == id).Select(t => t.Def.Name).Concat(cat.Procs.Where(p => p.Value.Id == id).Select(p => p.Key))
                .Concat(cat.Views.Where(p => p.Value.Id == id).Select(p => p.Key)).FirstOrDefault();
        }, det: false);
        F(c, "tsql_db_name", a => a.Length == 0 || a[0] == null ? session.Db : session.Server.Databases().ElementAtOrDefault((int)L(a[0]) - 1), det: false);
        F(c, "tsql_suser_sname", a => session.Login, det: false);
        F(c, "tsql_user_name", a => session.IsSysAdmin ? "dbo" : session.Login, det: false);
        F(c, "tsql_is_srvrolemember", a =>
        {
            string role = S(a[0]) ?? "";
            string login = a.Length > 1 && a[1] != null ? S(a[1])! : session.Login;
            // Any role other than sysadmin or public gives 0 here. SQL Server reports real
            // membership of the other fixed server roles and gives NULL for a role name that does
            // not exist.
            if (!role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase) && !role.Equals("public", StringComparison.OrdinalIgnoreCase)) return 0L;
            if (role.Equals("public", StringComparison.OrdinalIgnoreCase)) return 1L;
            if (login.Equals(session.Server.AdminLogin, StringComparison.OrdinalIgnoreCase)) return 1L;
            using var m = session.Server.Open("master");
            var r = Storage.Query(m, "SELECT sysadmin FROM __tsql_logins WHERE name = $n", ("$n", login));
            return r.Count == 0 ? null : (long)r[0][0]!;
        }, det: false);
        // Every property has a fixed answer here, apart from the server and machine name, whatever
        // the server's real state.
        F(c, "tsql_serverproperty", a => (S(a[^1]) ?? "").ToLowerInvariant() switch
        {
            "engineedition" => 3L, "productversion" => "15.0.2000.5", "productlevel" => "RTM", "edition" => "Developer Edition (64-bit)",
            "servername" or "machinename" => session.Server.ServerName, "collation" => "SQL_Latin1_General_CP1_CI_AS", "isclustered" or "ishadrenabled" => 0L,
            "isfulltextinstalled" => 0L, "productmajorversion" => "15", "status" => "ONLINE", "updateability" => "READ_WRITE", "recovery" => "SIMPLE",
            _ => null,
        });
    }

    static string Part(string p) => p.ToLowerInvariant() switch
    {
        "yy" or "yyyy" => "year", "qq" or "q" => "quarter", "mm" or "m" => "month", "dy" or "y" => "dayofyear", "dd" or "d" => "day",
        "wk" or "ww" => "week", "dw" or "w" => "weekday", "hh" => "hour", "mi" or "n" => "minute", "ss" or "s" => "second",
        "ms" => "millisecond", "mcs" => "microsecond", "ns" => "nanosecond", var x => x,
    };

    /// <summary>T-SQL LIKE as a case-insensitive regular expression: % _ [abc] [a-z] [^a] and ESCAPE.</summary>
    public static Regex LikeRegex(string pattern, string? escape) => Likes.GetOrAdd((pattern, escape ?? ""), _ =>
    {
        var sb = new StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            char ch = pattern[i];
            if (escape is { Length: 1 } && ch == escape[0] && i + 1 < pattern.Length) { sb.Append(Regex.Escape(pattern[++i].ToString())); continue; }
            if (ch == '%') sb.Append(".*");
            else if (ch == '_') sb.Append('.');
            else if (ch == '[')
            {
                int end = pattern.IndexOf(']', i + 1);
                if (end < 0) { sb.Append("\\["); continue; }
                var body = pattern[(i + 1)..end];
                sb.Append('[').Append(body.StartsWith('^') ? "^" + body[1..].Replace("\\", "\\\\") : body.Replace("\\", "\\\\")).Append(']');
                i = end;
            }
            else sb.Append(Regex.Escape(ch.ToString()));
        }
        return new Regex(sb + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    });
}
