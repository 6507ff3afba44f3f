// Stand-in for SQL Server, used because no SQL Server can be had here.
// Syntax tree of the T-SQL subset the stand-in understands.
namespace SqlServerStandIn;

public abstract class Expr { }
public sealed class Lit : Expr { public object? Value; public SqlType Type = SqlType.Int; }
public sealed class VarRef : Expr { public string Name = ""; }
public sealed class ColRef : Expr { public string[] Parts = Array.Empty<string>(); public bool Star; }
public sealed class Unary : Expr { public string Op = ""; public Expr E = null!; }
public sealed class Binary : Expr { public string Op = ""; public Expr L = null!, R = null!; }
public sealed class Between : Expr { public Expr E = null!, Lo = null!, Hi = null!; public bool Not; }
public sealed class InList : Expr { public Expr E = null!; public List<Expr>? List; public Select? Sub; public bool Not; }
public sealed class Like : Expr { public Expr E = null!, Pattern = null!; public Expr? Escape; public bool Not; }
public sealed class IsNull : Expr { public Expr E = null!; public bool Not; }
public sealed class Exists : Expr { public Select Sub = null!; }
public sealed class SubqueryExpr : Expr { public Select Sub = null!; }
public sealed class Case : Expr { public Expr? Operand; public List<(Expr When, Expr Then)> Whens = new(); public Expr? Else; }
public sealed class CastExpr : Expr { public Expr E = null!; public SqlType Type = null!; public bool Try; public Expr? Style; }
public sealed class Func : Expr
{
    public string Name = ""; public List<Expr> Args = new(); public bool Distinct, Star;
    public Over? Over;
}
public sealed class Over { public List<Expr> PartitionBy = new(); public List<OrderItem> OrderBy = new(); public string? Frame; }
public sealed class Collate : Expr { public Expr E = null!; public string Name = ""; }
public sealed class DefaultExpr : Expr { }

public sealed class OrderItem { public Expr E = null!; public bool Desc; }
public sealed class SelectItem { public Expr? E; public string? Alias; public string? Var; public string? StarOf; public bool Star; }

public abstract class Query { }
public sealed class SelectCore : Query
{
    public bool Distinct; public Expr? Top; public bool Percent;
    public List<SelectItem> Items = new(); public TableSrc? From; public Expr? Where;
    public List<Expr> GroupBy = new(); public Expr? Having;
}
public sealed class SetOp : Query { public Query L = null!, R = null!; public string Op = ""; }
public sealed class ValuesQuery : Query { public List<List<Expr>> Rows = new(); }

public sealed class Cte { public string Name = ""; public List<string>? Cols; public Select Q = null!; }
public sealed class Select
{
    public List<Cte> With = new(); public Query Body = null!; public List<OrderItem> OrderBy = new();
    public Expr? Offset, Fetch;
}

public abstract class TableSrc { public string? Alias; }
public sealed class NamedSrc : TableSrc { public string[] Parts = Array.Empty<string>(); public string Name => Parts[^1]; }
public sealed class SubSrc : TableSrc { public Select Q = null!; public List<string>? Cols; }
public sealed class FuncSrc : TableSrc { public string Name = ""; public List<Expr> Args = new(); }
public sealed class JoinSrc : TableSrc { public TableSrc L = null!, R = null!; public string Kind = "INNER"; public Expr? On; }
public sealed class PivotSrc : TableSrc { public TableSrc Src = null!; public string Agg = ""; public string ValueCol = ""; public string ForCol = ""; public List<string> Values = new(); }

public sealed class OutputClause { public List<SelectItem> Items = new(); public string[]? Into; public List<string>? IntoCols; }

// Statements
public abstract class Stmt { public int Line; }
public sealed class SelectStmt : Stmt { public Select Q = null!; }
public sealed class InsertStmt : Stmt
{
    public string[] Table = null!; public List<string>? Cols; public OutputClause? Output;
    public Select? Source; public bool DefaultValues;
}
public sealed class UpdateStmt : Stmt
{
    public TableSrc Target = null!; public List<(string Col, string Op, Expr E)> Sets = new(); public OutputClause? Output;
    public TableSrc? From; public Expr? Where; public Expr? Top;
}
public sealed class DeleteStmt : Stmt { public TableSrc Target = null!; public OutputClause? Output; public TableSrc? From; public Expr? Where; public Expr? Top; }
/// <summary>
/// Only the WHEN NOT MATCHED insert branch is kept. HasMatched merely flags a WHEN MATCHED clause,
/// which the executor rejects, whereas SQL Server's MERGE also updates or deletes matched rows.
/// </summary>
public sealed class MergeStmt : Stmt
{
    public NamedSrc Target = null!; public TableSrc Source = null!; public Expr On = null!;
    public List<string> InsertCols = new(); public List<Expr> InsertValues = new(); public OutputClause? Output; public bool HasMatched;
}
public sealed class ColumnDef
{
    public string Name { get; set; } = ""; public string Type { get; set; } = "int"; public bool Nullable { get; set; } = true;
    public bool Identity { get; set; } public string? Default { get; set; } public string? DefaultName { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public SqlType SqlType => TypeParse(Type);
    static readonly Dictionary<string, SqlType> Cache = new();
    static SqlType TypeParse(string t)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(t, out var r)) return r;
            var p = new Parser(t); r = p.ParseType(); Cache[t] = r; return r;
        }
    }
}
public sealed class ForeignKeyDef
{
    public string Name { get; set; } = ""; public List<string> Cols { get; set; } = new(); public string RefTable { get; set; } = "";
    public List<string> RefCols { get; set; } = new(); public string OnDelete { get; set; } = "NO ACTION"; public string OnUpdate { get; set; } = "NO ACTION";
}
public sealed class UniqueDef { public string Name { get; set; } = ""; public List<string> Cols { get; set; } = new(); }
public sealed class TableDef
{
    public string Name { get; set; } = ""; public List<ColumnDef> Columns { get; set; } = new();
    public string? PkName { get; set; } public List<string> Pk { get; set; } = new();
    public List<ForeignKeyDef> Fks { get; set; } = new(); public List<UniqueDef> Uniques { get; set; } = new();
    public List<string> Checks { get; set; } = new();
    public ColumnDef? Col(string n) => Columns.FirstOrDefault(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
}
public sealed class IndexDef
{
    public string Name { get; set; } = ""; public string Table { get; set; } = ""; public bool Unique { get; set; }
    public List<string> Cols { get; set; } = new(); public string? Where { get; set; }
}
public sealed class CreateTableStmt : Stmt { public string[] Name = null!; public TableDef Def = null!; }
public sealed class AlterTableStmt : Stmt
{
    public string[] Name = null!; public string Action = ""; // ADD, DROPCOLUMN, DROPCONSTRAINT, ALTERCOLUMN, NOOP
    public TableDef Add = new(); public List<string> Drop = new(); public ColumnDef? Alter; public bool IfExists;
    public List<(string Name, string Col, string Expr)> AddDefaults = new();
}
public sealed class CreateIndexStmt : Stmt { public IndexDef Def = null!; }
public sealed class DropStmt : Stmt { public string Kind = ""; public List<string[]> Names = new(); public bool IfExists; public string[]? OnTable; }
public sealed class CreateDbStmt : Stmt { public string Name = ""; }
public sealed class UseStmt : Stmt { public string Db = ""; }
public sealed class DeclareStmt : Stmt { public List<(string Var, SqlType? Type, Expr? Init, TableDef? Table)> Vars = new(); }
public sealed class SetVarStmt : Stmt { public string Var = ""; public string Op = "="; public Expr E = null!; }
public sealed class SetOptionStmt : Stmt { public string Option = ""; public string[]? Table; public bool On; }
public sealed class IfStmt : Stmt { public Expr Cond = null!; public Stmt Then = null!; public Stmt? Else; }
public sealed class BlockStmt : Stmt { public List<Stmt> Body = new(); }
public sealed class TryStmt : Stmt { public List<Stmt> Try = new(), Catch = new(); }
public sealed class ExecArg { public string? Name; public Expr? E; public bool Output; }
public sealed class ExecStmt : Stmt { public string[]? Proc; public Expr? Dynamic; public List<ExecArg> Args = new(); public string? ReturnVar; }
public sealed class ReturnStmt : Stmt { public Expr? E; }
public sealed class PrintStmt : Stmt { public Expr E = null!; }
public sealed class ThrowStmt : Stmt { public List<Expr> Args = new(); public bool Raiserror; }
public sealed class ProcParam { public string Name = ""; public SqlType Type = SqlType.Int; public Expr? Default; public bool Output; }
public sealed class CreateProcStmt : Stmt { public string[] Name = null!; public List<ProcParam> Params = new(); public List<Stmt> Body = new(); public string Text = ""; public bool OrAlter, IsView; public Select? ViewQuery; }
public sealed class TranStmt : Stmt { public string Kind = ""; public string? Name; }
public sealed class LoginStmt : Stmt { public string Kind = ""; public string Name = ""; public string? Password; public string? Login; public string? Role; }
public sealed class TruncateStmt : Stmt { public string[] Table = null!; }
public sealed class NoopStmt : Stmt { public string Text = ""; }
