// Stand-in for SQL Server, used because no SQL Server can be had here.
// The catalog views (sys.*, INFORMATION_SCHEMA.*) that the project, EF Core and SqlClient read.
// Each is filled into a SQLite temp table from the stand-in's catalog when a query names it.
namespace SqlServerStandIn;

public static class SysViews
{
    static readonly Dictionary<string, List<ColumnInfo>> Defs = new(StringComparer.OrdinalIgnoreCase);

    static SysViews()
    {
        void D(string name, string cols) => Defs[name] = cols.Split(',').Select(c =>
        {
            var p = c.Trim().Split(' ', 2);
            return new ColumnInfo(p[0], new Parser(p[1]).ParseType());
        }).ToList();
        const string obj = "name sysname, object_id int, principal_id int, schema_id int, parent_object_id int, type char(2), type_desc nvarchar(60), create_date datetime, modify_date datetime, is_ms_shipped bit";
        D("sys.objects", obj); D("sys.tables", obj); D("sys.procedures", obj); D("sys.views", obj);
        D("sys.columns", "object_id int, name sysname, column_id int, system_type_id tinyint, user_type_id int, max_length smallint, precision tinyint, scale tinyint, collation_name sysname, is_nullable bit, is_identity bit, is_computed bit, default_object_id int");
        D("sys.identity_columns", "object_id int, name sysname, column_id int, seed_value sql_variant, increment_value sql_variant, last_value sql_variant, is_nullable bit, is_identity bit");
        D("sys.default_constraints", "name sysname, object_id int, parent_object_id int, parent_column_id int, type char(2), definition nvarchar(max)");
        D("sys.schemas", "name sysname, schema_id int, principal_id int");
        D("sys.databases", "name sysname, database_id int, create_date datetime, compatibility_level tinyint, collation_name sysname, state tinyint, state_desc nvarchar(60), is_read_committed_snapshot_on bit, owner_sid varbinary(85)");
        D("sys.database_principals", "name sysname, principal_id int, type char(1), type_desc nvarchar(60), default_schema_name sysname, create_date datetime, owning_principal_id int, is_fixed_role bit, authentication_type int");
        D("sys.database_role_members", "role_principal_id int, member_principal_id int");
        const string login = "name sysname, principal_id int, sid varbinary(85), type char(1), type_desc nvarchar(60), is_disabled int, create_date datetime, default_database_name sysname";
        D("sys.server_principals", login); D("sys.sql_logins", login);
        D("INFORMATION_SCHEMA.TABLES", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME sysname, TABLE_TYPE varchar(10)");
        D("INFORMATION_SCHEMA.COLUMNS", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME sysname, COLUMN_NAME sysname, ORDINAL_POSITION int, COLUMN_DEFAULT nvarchar(4000), IS_NULLABLE varchar(3), DATA_TYPE nvarchar(128), CHARACTER_MAXIMUM_LENGTH int, NUMERIC_PRECISION tinyint, NUMERIC_SCALE int");
    }

    public static (string Temp, List<ColumnInfo> Cols) Materialize(Session s, string db, string schema, string name)
    {
        string key = schema.ToLowerInvariant() == "sys" ? "sys." + name : "INFORMATION_SCHEMA." + name;
        if (!Defs.TryGetValue(key, out var cols)) throw new SqlError(208, $"Invalid object name '{schema}.{name}' (not provided by the SQL Server stand-in).");
        // A catalog query against tempdb is answered from master's catalog here. In SQL Server,
        // tempdb has its own catalog.
        if (db.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) db = "master";
        if (!s.Server.DbExists(db)) throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        var rows = Rows(s, s.CanonicalDb(db), key.ToLowerInvariant()).ToList();
        string tmp = $"sys:{db}:{key}".ToLowerInvariant();
        var c = s.Conn();
        Storage.Exec(c, $"CREATE TEMP TABLE IF NOT EXISTS {Translator.Q(tmp)} ({string.Join(", ", cols.Select(x => Translator.Q(x.Name) + (x.Type.IsString ? " TEXT COLLATE TSQL_CI" : "")))}); DELETE FROM temp.{Translator.Q(tmp)};");
        if (rows.Count > 0)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"INSERT INTO temp.{Translator.Q(tmp)} VALUES ({string.Join(", ", cols.Select((_, i) => "$v" + i))})";
            var ps = cols.Select((_, i) => cmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("$v" + i, null))).ToList();
            foreach (var r in rows)
            {
                for (int i = 0; i < ps.Count; i++) ps[i].Value = Conv.Normalize(i < r.Length ? r[i] : null) ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        }
        return (tmp, cols);
    }

    static IEnumerable<object?[]> Rows(Session s, string db, string key)
    {
        var now = DateTime.Now;
        switch (key)
        {
            case "sys.databases":
                int i = 0;
                // create_date is the time of the query, and compatibility_level and collation are
                // the same for every database in this stub. SQL Server reports the values stored
                // for each database.
                foreach (var d in s.Server.Databases()) yield return new object?[] { d, ++i, now, 150, "SQL_Latin1_General_CP1_CI_AS", 0, "ONLINE", d is "master" or "tempdb" ? 0 : 1, null };
                yield break;
            case "sys.server_principals": case "sys.sql_logins":
                {
                    using var m = s.Server.Open("master");
                    foreach (var r in Storage.Query(m, "SELECT name, principal_id, sysadmin, created, rowid FROM __tsql_logins ORDER BY rowid"))
                        yield return new object?[] { r[0], r[1] ?? 256 + (long)r[4]!, null, "S", "SQL_LOGIN", 0, r[3], "master" };
                    if (key == "sys.server_principals") yield return new object?[] { "sysadmin", 3, null, "R", "SERVER_ROLE", 0, now, null };
                    yield break;
                }
            case "sys.schemas":
                // Only these four schemas are listed, with no fixed-role schemas and no
                // user-created schemas. SQL Server lists all of them.
                yield return new object?[] { "dbo", 1, 1 }; yield return new object?[] { "guest", 2, 2 };
                yield return new object?[] { "INFORMATION_SCHEMA", 3, 3 }; yield return new object?[] { "sys", 4, 4 };
                yield break;
        }
        var conn = s.Conn(db);
        var cat = s.Cat(db);
        switch (key)
        {
            case "sys.database_principals":
                foreach (var r in Storage.Query(conn, "SELECT name, principal_id, type FROM __tsql_principals ORDER BY principal_id"))
                {
                    string t = (string)r[2]!;
                    long id = (long)r[1]!;
                    yield return new object?[] { r[0], id, t, t == "R" ? "DATABASE_ROLE" : "SQL_USER", t == "R" ? null : "dbo", now, t == "R" ? 1 : null, id >= 16384 ? 1 : 0, t == "R" ? 0 : 1 };
                }
                break;
            case "sys.database_role_members":
                foreach (var r in Storage.Query(conn, "SELECT role_id, member_id FROM __tsql_role_members")) yield return r;
                break;
            case "sys.objects": case "sys.tables": case "sys.procedures": case "sys.views":
                if (key != "sys.procedures" && key != "sys.views")
                    foreach (var t in cat.Tables.Values) yield return Obj(t.Def.Name, t.Id, "U", "USER_TABLE", now);
                if (key is "sys.objects" or "sys.procedures")
                    foreach (var p in cat.Procs) yield return Obj(p.Key, p.Value.Id, "P", "SQL_STORED_PROCEDURE", now);
                if (key is "sys.objects" or "sys.views")
                    foreach (var v in cat.Views) yield return Obj(v.Key, v.Value.Id, "V", "VIEW", now);
                if (key == "sys.objects")
                    foreach (var t in cat.Tables.Values)
                    {
                        if (t.Def.PkName != null) yield return Obj(t.Def.PkName, t.Id * 8 + 1, "PK", "PRIMARY_KEY_CONSTRAINT", now, t.Id);
                        foreach (var f in t.Def.Fks) yield return Obj(f.Name, t.Id * 8 + 2, "F", "FOREIGN_KEY_CONSTRAINT", now, t.Id);
                    }
                break;
            case "sys.columns": case "sys.identity_columns": case "information_schema.columns":
                // Only table columns are listed here. SQL Server's sys.columns and
                // INFORMATION_SCHEMA.COLUMNS also list the columns of views.
                foreach (var t in cat.Tables.Values)
                    for (int k = 0; k < t.Def.Columns.Count; k++)
                    {
                        var c = t.Def.Columns[k];
                        var st = c.SqlType;
                        // Seed and increment are always 1 and last_value is always null, whatever
                        // identity the column has. SQL Server reports the column's own values.
                        if (key == "sys.identity_columns") { if (c.Identity) yield return new object?[] { t.Id, c.Name, k + 1, 1, 1, null, 0, 1 }; continue; }
                        // system_type_id and user_type_id are 0, and every non-string type gets
                        // max_length 8. SQL Server gives each type its own ids and byte size.
                        if (key == "sys.columns")
                            yield return new object?[] { t.Id, c.Name, k + 1, 0, 0, st.IsString ? (st.Length == -1 ? -1 : st.Length * (st.IsUnicode ? 2 : 1)) : 8, st.Precision, st.Scale,
                                st.IsString ? "SQL_Latin1_General_CP1_CI_AS" : null, c.Nullable, c.Identity, 0, c.Default != null ? t.Id * 8 + 3 : 0 };
                        else
                            yield return new object?[] { db, "dbo", t.Def.Name, c.Name, k + 1, c.Default, c.Nullable ? "YES" : "NO", st.Name, st.IsString ? st.Length : null, st.IsNumeric ? st.Precision : null, st.IsNumeric ? st.Scale : null };
                    }
                break;
            case "sys.default_constraints":
                foreach (var t in cat.Tables.Values)
                    for (int k = 0; k < t.Def.Columns.Count; k++)
                        if (t.Def.Columns[k].Default is { } dflt)
                            yield return new object?[] { t.Def.Columns[k].DefaultName ?? $"DF_{t.Def.Name}_{t.Def.Columns[k].Name}", t.Id * 8 + 3, t.Id, k + 1, "D", "(" + dflt + ")" };
                break;
            case "information_schema.tables":
                foreach (var t in cat.Tables.Values) yield return new object?[] { db, "dbo", t.Def.Name, "BASE TABLE" };
                foreach (var v in cat.Views) yield return new object?[] { db, "dbo", v.Key, "VIEW" };
                break;
        }
    }

    static object?[] Obj(string name, int id, string type, string desc, DateTime now, int parent = 0) =>
        new object?[] { name, id, null, 1, parent, type, desc, now, now, 0 };
}
