// Stand-in for SQL Server, used because no SQL Server can be had here.
// Lexer and recursive-descent parser for the T-SQL subset that the project, EF Core 6 and
// SqlClient send.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public enum TK { Ident, QIdent, Var, Str, Num, Bin, Op, End }

public sealed record Tok(TK K, string V, int Start, int End, int Line, bool LineStart, bool N = false);

public sealed class Parser
{
    readonly string _src;
    readonly List<Tok> _t = new();
    int _p;

    static readonly HashSet<string> StmtStart = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "ALTER", "DROP", "DECLARE", "SET", "IF", "ELSE", "WHILE",
        "BEGIN", "END", "EXEC", "EXECUTE", "RETURN", "PRINT", "USE", "GRANT", "DENY", "REVOKE", "TRUNCATE", "COMMIT",
        "ROLLBACK", "SAVE", "RAISERROR", "THROW", "BREAK", "CONTINUE", "WITH", "GO", "CHECKPOINT", "DBCC",
    };
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "INTO", "ON", "JOIN", "INNER", "LEFT",
        "RIGHT", "FULL", "CROSS", "OUTER", "AS", "OPTION", "FOR", "OFFSET", "FETCH", "PIVOT", "UNPIVOT", "AND", "OR", "NOT",
        "IS", "IN", "LIKE", "BETWEEN", "WHEN", "THEN", "CASE", "OUTPUT", "VALUES", "COLLATE", "ASC", "DESC", "BY", "APPLY",
        "USING", "ESCAPE", "OVER", "WINDOW",
    };

    public Parser(string src)
    {
        _src = src;
        Lex();
    }

    // ---------------------------------------------------------------- lexer
    void Lex()
    {
        int i = 0, line = 1, lastLine = 0;
        var s = _src;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '\n') { line++; i++; continue; }
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '/') { depth--; i += 2; }
                    else { if (s[i] == '\n') line++; i++; }
                } while (depth > 0 && i < s.Length);
                continue;
            }
            int start = i, startLine = line;
            bool ls = line != lastLine;
            void add(TK k, string v, bool n = false) { _t.Add(new Tok(k, v, start, i, startLine, ls, n)); lastLine = startLine; }
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; add(TK.Str, ReadQuoted(ref i, ref line, '\'', '\''), true); continue; }
            if (c == '\'') { add(TK.Str, ReadQuoted(ref i, ref line, '\'', '\'')); continue; }
            if (c == '[') { add(TK.QIdent, ReadQuoted(ref i, ref line, '[', ']')); continue; }
            if (c == '"') { add(TK.QIdent, ReadQuoted(ref i, ref line, '"', '"')); continue; }
            if (c == '0' && i + 1 < s.Length && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                i += 2; while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
                add(TK.Bin, s[(start + 2)..i]); continue;
            }
            if (char.IsDigit(c) || c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1]))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E') && i + 1 < s.Length && (char.IsDigit(s[i + 1]) || (s[i + 1] is '+' or '-') && i + 2 < s.Length && char.IsDigit(s[i + 2])))
                {
                    i += 2; while (i < s.Length && char.IsDigit(s[i])) i++;
                }
                add(TK.Num, s[start..i]); continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                add(c == '@' ? TK.Var : TK.Ident, s[start..i]); continue;
            }
            string[] ops = { "<=", ">=", "<>", "!=", "!<", "!>", "+=", "-=", "*=", "/=", "::" };
            var op = ops.FirstOrDefault(o => string.CompareOrdinal(s, i, o, 0, 2) == 0);
            if (op != null) { i += 2; add(TK.Op, op); continue; }
            i++;
            add(TK.Op, c.ToString());
        }
        _t.Add(new Tok(TK.End, "", s.Length, s.Length, line, true));
    }

    string ReadQuoted(ref int i, ref int line, char open, char close)
    {
        var sb = new StringBuilder();
        i++;
        while (true)
        {
            if (i >= _src.Length) throw new SqlError(105, $"Unclosed quotation mark after the character string '{sb}'.", 15);
            char c = _src[i];
            if (c == '\n') line++;
            if (c == close)
            {
                if (i + 1 < _src.Length && _src[i + 1] == close) { sb.Append(close); i += 2; continue; }
                i++; break;
            }
            sb.Append(c); i++;
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- token helpers
    Tok Cur => _t[_p];
    Tok Peek(int n = 1) => _t[Math.Min(_p + n, _t.Count - 1)];
    bool Is(string kw) => Cur.K == TK.Ident && Cur.V.Equals(kw, StringComparison.OrdinalIgnoreCase);
    bool IsAt(int n, string kw) { var t = Peek(n); return t.K == TK.Ident && t.V.Equals(kw, StringComparison.OrdinalIgnoreCase); }
    bool IsOp(string op) => Cur.K == TK.Op && Cur.V == op;
    bool Accept(string kw) { if (Is(kw)) { _p++; return true; } return false; }
    bool AcceptOp(string op) { if (IsOp(op)) { _p++; return true; } return false; }
    Tok Next() => _t[_p++];

    SqlError Err(string? what = null)
    {
        var near = Cur.K == TK.End ? "end of batch" : Cur.V;
        return new SqlError(102, what ?? $"Incorrect syntax near '{near}'.", 15);
    }
    void Expect(string kw) { if (!Accept(kw)) throw Err(); }
    void ExpectOp(string op) { if (!AcceptOp(op)) throw Err(); }

    string Name()
    {
        if (Cur.K is TK.Ident or TK.QIdent) return Next().V;
        throw Err();
    }

    /// <summary>Multi-part name such as [db].[dbo].[T] or master..sp_x (empty parts kept).</summary>
    public string[] ParseMultiName() => MultiName();

    /// <summary>Parameter declarations as sp_executesql gets them: "@p0 int, @p1 nvarchar(50) OUTPUT".</summary>
    public List<ProcParam> ParseParamDecls()
    {
        var l = new List<ProcParam>();
        while (Cur.K == TK.Var)
        {
            var p = new ProcParam { Name = Next().V };
            Accept("AS");
            p.Type = ParseType();
            if (AcceptOp("=")) p.Default = ParseExpr();
            if (Accept("OUTPUT") || Accept("OUT")) p.Output = true;
            Accept("READONLY");
            l.Add(p);
            if (!AcceptOp(",")) break;
        }
        return l;
    }

    string[] MultiName()
    {
        var parts = new List<string>();
        if (IsOp(".")) parts.Add("");
        else parts.Add(Name());
        while (IsOp("."))
        {
            _p++;
            if (IsOp(".")) { parts.Add(""); continue; }
            parts.Add(Name());
        }
        return parts.ToArray();
    }

    bool AtStmtEnd => Cur.K == TK.End || IsOp(";") || Cur.K == TK.Ident && StmtStart.Contains(Cur.V) && !Is("SET") && !Is("WITH");
    string Text(int fromTok, int toTok) => _src[_t[fromTok].Start.._t[Math.Max(fromTok, toTok - 1)].End];

    /// <summary>Skips a statement the stand-in does not need to run (ends at ';' or at a statement keyword starting a line).</summary>
    string SkipStatement(int start)
    {
        int depth = 0;
        while (Cur.K != TK.End)
        {
            if (IsOp("(")) depth++;
            else if (IsOp(")")) depth--;
            else if (depth <= 0 && IsOp(";")) break;
            else if (depth <= 0 && _p > start && Cur.LineStart && Cur.K == TK.Ident && StmtStart.Contains(Cur.V)) break;
            _p++;
        }
        return Text(start, _p);
    }

    // ---------------------------------------------------------------- batch
    public List<Stmt> ParseBatch()
    {
        var list = new List<Stmt>();
        while (true)
        {
            // Semicolons and GO are both skipped between statements here. SQL Server itself does
            // not accept GO as a statement and gives a syntax error on it, because GO is a batch
            // separator of client tools.
            while (AcceptOp(";") || Accept("GO")) { }
            if (Cur.K == TK.End) break;
            list.Add(Statement());
        }
        return list;
    }

    Stmt Statement()
    {
        int line = Cur.Line;
        var s = StatementCore();
        s.Line = line;
        AcceptOp(";");
        return s;
    }

    Stmt StatementCore()
    {
        int start = _p;
        if (IsOp("(")) return new SelectStmt { Q = ParseSelect() };
        if (Cur.K != TK.Ident) throw Err();
        string kw = Cur.V.ToUpperInvariant();
        switch (kw)
        {
            case "SELECT": case "WITH": return new SelectStmt { Q = ParseSelect() };
            case "INSERT": return ParseInsert();
            case "UPDATE": return ParseUpdate();
            case "DELETE": return ParseDelete();
            case "MERGE": return ParseMerge();
            case "DECLARE": return ParseDeclare();
            case "SET": return ParseSet();
            case "IF":
                {
                    _p++;
                    var st = new IfStmt { Cond = ParseExpr() };
                    st.Then = Statement();
                    if (Accept("ELSE")) st.Else = Statement();
                    return st;
                }
            case "BEGIN":
                if (IsAt(1, "TRY"))
                {
                    _p += 2; var t = new TryStmt();
                    while (!(Is("END") && IsAt(1, "TRY"))) { if (AcceptOp(";")) continue; t.Try.Add(Statement()); }
                    _p += 2; AcceptOp(";");
                    Expect("BEGIN"); Expect("CATCH");
                    while (!(Is("END") && IsAt(1, "CATCH"))) { if (AcceptOp(";")) continue; t.Catch.Add(Statement()); }
                    _p += 2;
                    return t;
                }
                if (IsAt(1, "TRAN") || IsAt(1, "TRANSACTION") || IsAt(1, "DISTRIBUTED"))
                {
                    _p += IsAt(1, "DISTRIBUTED") ? 3 : 2;
                    // A transaction name or variable after BEGIN TRAN is stepped over and not kept
                    // in the TranStmt. SQL Server records the name of the outermost transaction.
                    if (Cur.K is TK.Ident or TK.QIdent or TK.Var && !AtStmtEnd) _p++;
                    return new TranStmt { Kind = "BEGIN" };
                }
                {
                    _p++; var b = new BlockStmt();
                    while (!Is("END")) { if (Cur.K == TK.End) throw Err(); if (AcceptOp(";")) continue; b.Body.Add(Statement()); }
                    _p++;
                    return b;
                }
            case "COMMIT": case "ROLLBACK":
                {
                    _p++;
                    string? tn = null;
                    if (Accept("TRAN") || Accept("TRANSACTION") || Accept("WORK")) { if (Cur.K is TK.Ident or TK.QIdent or TK.Var && !AtStmtEnd) tn = Next().V; }
                    return new TranStmt { Kind = kw, Name = tn };
                }
            case "SAVE": _p++; if (!Accept("TRAN")) Expect("TRANSACTION"); return new TranStmt { Kind = "SAVE", Name = Next().V };
            case "EXEC": case "EXECUTE": return ParseExec();
            case "RETURN": _p++; return new ReturnStmt { E = AtStmtEnd ? null : ParseExpr() };
            case "PRINT": _p++; return new PrintStmt { E = ParseExpr() };
            case "THROW":
                {
                    _p++; var t = new ThrowStmt();
                    if (!AtStmtEnd) { t.Args.Add(ParseExpr()); ExpectOp(","); t.Args.Add(ParseExpr()); ExpectOp(","); t.Args.Add(ParseExpr()); }
                    return t;
                }
            case "RAISERROR":
                {
                    _p++; ExpectOp("("); var t = new ThrowStmt { Raiserror = true };
                    do t.Args.Add(ParseExpr()); while (AcceptOp(","));
                    ExpectOp(")");
                    // RAISERROR options after WITH, such as NOWAIT or LOG, are read as names and
                    // dropped, so none of them reaches the ThrowStmt. SQL Server acts on each of
                    // them.
                    if (Accept("WITH")) { do Name(); while (AcceptOp(",")); }
                    return t;
                }
            case "USE": _p++; return new UseStmt { Db = Name() };
            case "CREATE": return ParseCreate(start);
            case "ALTER": return ParseAlter(start);
            case "DROP": return ParseDrop();
            case "TRUNCATE": _p++; Expect("TABLE"); return new TruncateStmt { Table = MultiName() };
            case "GRANT": case "DENY": case "REVOKE": case "CHECKPOINT": case "DBCC":
                // GRANT, DENY, REVOKE, CHECKPOINT and DBCC become a NoopStmt that holds only their
                // text. SQL Server carries them out.
                return new NoopStmt { Text = SkipStatement(start) };
        }
        throw Err();
    }

    // ---------------------------------------------------------------- DML
    Stmt ParseInsert()
    {
        Expect("INSERT");
        var st = new InsertStmt();
        if (Is("BULK")) throw new SqlError(4022, "insert bulk is only valid before a bulk load.");
        Accept("INTO");
        st.Table = Cur.K == TK.Var ? new[] { Next().V } : MultiName();
        // Table hints in WITH (...) are skipped without being kept, and so are OPTION (...) query
        // hints elsewhere in this parser. SQL Server applies both.
        if (Is("WITH") && Peek().V == "(") { _p++; SkipParens(); }
        if (IsOp("(") && !IsAt(1, "SELECT") && !IsAt(1, "WITH"))
        {
            _p++; st.Cols = new();
            do st.Cols.Add(MultiName()[^1]); while (AcceptOp(","));
            ExpectOp(")");
        }
        st.Output = ParseOutput();
        if (Accept("DEFAULT")) { Expect("VALUES"); st.DefaultValues = true; }
        else if (Is("VALUES")) st.Source = new Select { Body = ParseValues() };
        else st.Source = ParseSelect();
        return st;
    }

    ValuesQuery ParseValues()
    {
        Expect("VALUES");
        var v = new ValuesQuery();
        do
        {
            ExpectOp("(");
            var row = new List<Expr>();
            do row.Add(Accept("DEFAULT") ? new DefaultExpr() : ParseExpr()); while (AcceptOp(","));
            ExpectOp(")");
            v.Rows.Add(row);
        } while (AcceptOp(","));
        return v;
    }

    OutputClause? ParseOutput()
    {
        if (!Accept("OUTPUT")) return null;
        var o = new OutputClause { Items = SelectItems() };
        if (Accept("INTO"))
        {
            o.Into = Cur.K == TK.Var ? new[] { Next().V } : MultiName();
            if (IsOp("(") && !IsAt(1, "SELECT")) { _p++; o.IntoCols = new(); do o.IntoCols.Add(Name()); while (AcceptOp(",")); ExpectOp(")"); }
        }
        return o;
    }

    Expr? ParseTop()
    {
        if (!Accept("TOP")) return null;
        Expr e;
        if (AcceptOp("(")) { e = ParseExpr(); ExpectOp(")"); }
        else e = ParsePrimary();
        return e;
    }

    Stmt ParseUpdate()
    {
        Expect("UPDATE");
        var st = new UpdateStmt { Top = ParseTop() };
        st.Target = TablePrimary(noAliasKeywords: true);
        Expect("SET");
        do
        {
            string col;
            if (Cur.K == TK.Var) col = Next().V; else col = MultiName()[^1];
            string op = Next().V;
            if (op is not ("=" or "+=" or "-=" or "*=" or "/=")) throw Err();
            st.Sets.Add((col, op, ParseExpr()));
        } while (AcceptOp(","));
        st.Output = ParseOutput();
        if (Accept("FROM")) st.From = ParseFrom();
        if (Accept("WHERE")) st.Where = ParseExpr();
        if (Accept("OPTION")) SkipParens();
        return st;
    }

    Stmt ParseDelete()
    {
        Expect("DELETE");
        var st = new DeleteStmt { Top = ParseTop() };
        Accept("FROM");
        st.Target = TablePrimary(noAliasKeywords: true);
        st.Output = ParseOutput();
        if (Accept("FROM")) st.From = ParseFrom();
        if (Accept("WHERE")) st.Where = ParseExpr();
        if (Accept("OPTION")) SkipParens();
        return st;
    }

    Stmt ParseMerge()
    {
        Expect("MERGE");
        Accept("INTO");
        var st = new MergeStmt { Target = new NamedSrc { Parts = MultiName() } };
        if (Accept("AS") || Cur.K is TK.Ident or TK.QIdent && !Is("USING")) st.Target.Alias = Name();
        Expect("USING");
        st.Source = TablePrimary();
        Expect("ON");
        st.On = ParseExpr();
        while (Accept("WHEN"))
        {
            bool not = Accept("NOT");
            Expect("MATCHED");
            // The word after BY is dropped, so WHEN NOT MATCHED BY SOURCE reads the same as BY
            // TARGET. A NOT MATCHED clause must then be an INSERT, so NOT MATCHED BY SOURCE THEN
            // DELETE or UPDATE gives a syntax error here. SQL Server accepts both forms.
            if (Accept("BY")) Name();
            // An extra AND condition on a WHEN clause is parsed and discarded, so the clause is
            // not narrowed by it. In SQL Server the condition limits which rows the clause acts
            // on.
            if (Accept("AND")) ParseExpr();
            Expect("THEN");
            // For WHEN MATCHED only HasMatched is set. The DELETE choice and the UPDATE SET
            // assignments are parsed and thrown away, so the statement tree cannot tell them
            // apart. SQL Server deletes or updates as written.
            if (!not) { st.HasMatched = true; if (Accept("DELETE")) continue; Expect("UPDATE"); Expect("SET"); do { MultiName(); ExpectOp("="); ParseExpr(); } while (AcceptOp(",")); continue; }
            Expect("INSERT");
            if (AcceptOp("(")) { do st.InsertCols.Add(Name()); while (AcceptOp(",")); ExpectOp(")"); }
            if (Accept("DEFAULT")) { Expect("VALUES"); continue; }
            Expect("VALUES"); ExpectOp("(");
            do st.InsertValues.Add(ParseExpr()); while (AcceptOp(","));
            ExpectOp(")");
        }
        st.Output = ParseOutput();
        return st;
    }

    // ---------------------------------------------------------------- SELECT
    public Select ParseSelect()
    {
        var sel = new Select();
        if (Accept("WITH"))
        {
            do
            {
                var cte = new Cte { Name = Name() };
                if (AcceptOp("(")) { cte.Cols = new(); do cte.Cols.Add(Name()); while (AcceptOp(",")); ExpectOp(")"); }
                Expect("AS"); ExpectOp("("); cte.Q = ParseSelect(); ExpectOp(")");
                sel.With.Add(cte);
            } while (AcceptOp(","));
        }
        sel.Body = QueryExpr();
        if (Accept("ORDER")) { Expect("BY"); sel.OrderBy = OrderList(); }
        if (Accept("OFFSET"))
        {
            sel.Offset = ParseExpr(); if (!Accept("ROWS")) Accept("ROW");
            if (Accept("FETCH"))
            {
                if (!Accept("NEXT")) Expect("FIRST");
                sel.Fetch = ParseExpr(); if (!Accept("ROWS")) Accept("ROW"); Expect("ONLY");
            }
        }
        if (Accept("OPTION")) SkipParens();
        return sel;
    }

    List<OrderItem> OrderList()
    {
        var l = new List<OrderItem>();
        do
        {
            var o = new OrderItem { E = ParseExpr() };
            if (Accept("DESC")) o.Desc = true; else Accept("ASC");
            l.Add(o);
        } while (AcceptOp(","));
        return l;
    }

    Query QueryExpr()
    {
        var left = QueryTerm();
        while (Is("UNION") || Is("EXCEPT") || Is("INTERSECT"))
        {
            string op = Next().V.ToUpperInvariant();
            if (op == "UNION" && Accept("ALL")) op = "UNION ALL";
            left = new SetOp { L = left, Op = op, R = QueryTerm() };
        }
        return left;
    }

    Query QueryTerm()
    {
        if (IsOp("("))
        {
            _p++;
            var inner = ParseSelect();
            ExpectOp(")");
            return inner.OrderBy.Count == 0 && inner.With.Count == 0 && inner.Offset == null ? inner.Body : throw Err("ORDER BY in a parenthesized query is not supported.");
        }
        if (Is("VALUES")) return ParseValues();
        Expect("SELECT");
        var c = new SelectCore();
        if (Accept("DISTINCT")) c.Distinct = true; else Accept("ALL");
        c.Top = ParseTop();
        if (c.Top != null) { if (Accept("PERCENT")) c.Percent = true; if (Accept("WITH")) Expect("TIES"); }
        c.Items = SelectItems();
        if (Accept("FROM")) c.From = ParseFrom();
        if (Accept("WHERE")) c.Where = ParseExpr();
        if (Accept("GROUP")) { Expect("BY"); do c.GroupBy.Add(ParseExpr()); while (AcceptOp(",")); }
        if (Accept("HAVING")) c.Having = ParseExpr();
        return c;
    }

    List<SelectItem> SelectItems()
    {
        var items = new List<SelectItem>();
        do
        {
            var it = new SelectItem();
            if (IsOp("*")) { _p++; it.Star = true; }
            else if (Cur.K is TK.Ident or TK.QIdent && Peek().V == "." && Peek(2).V == "*" && Peek(2).K == TK.Op) { it.StarOf = Next().V; _p += 2; it.Star = true; }
            else if (Cur.K is TK.Ident or TK.QIdent && Peek(2).V == "." && Peek(3).V == "." && Peek(4).V == "*") { _p += 2; it.StarOf = Next().V; _p += 2; it.Star = true; }
            else if (Cur.K == TK.Var && (Peek().V is "=" or "+=" or "-=") && Peek().K == TK.Op)
            {
                it.Var = Next().V; string op = Next().V; it.E = ParseExpr();
                if (op != "=") it.E = new Binary { Op = op[..1], L = new VarRef { Name = it.Var }, R = it.E };
            }
            else if ((Cur.K is TK.Ident or TK.QIdent or TK.Str) && Peek().K == TK.Op && Peek().V == "=" && !Reserved.Contains(Cur.V))
            {
                it.Alias = Next().V; _p++; it.E = ParseExpr();
            }
            else
            {
                it.E = ParseExpr();
                if (Accept("AS")) it.Alias = Next().V;
                else if (Cur.K is TK.QIdent or TK.Str || Cur.K == TK.Ident && !Reserved.Contains(Cur.V) && !StmtStart.Contains(Cur.V)) it.Alias = Next().V;
            }
            items.Add(it);
        } while (AcceptOp(","));
        return items;
    }

    TableSrc ParseFrom()
    {
        var src = Joined();
        while (AcceptOp(",")) src = new JoinSrc { L = src, R = Joined(), Kind = "CROSS" };
        return src;
    }

    TableSrc Joined()
    {
        var left = TablePrimary();
        while (true)
        {
            string? kind = null;
            if (Accept("JOIN")) kind = "INNER";
            else if (Is("INNER") && IsAt(1, "JOIN")) { _p += 2; kind = "INNER"; }
            else if ((Is("LEFT") || Is("RIGHT") || Is("FULL")) && (IsAt(1, "JOIN") || IsAt(1, "OUTER")))
            {
                kind = Next().V.ToUpperInvariant(); Accept("OUTER"); Expect("JOIN");
            }
            else if (Is("CROSS") && IsAt(1, "JOIN")) { _p += 2; kind = "CROSS"; }
            else if ((Is("CROSS") || Is("OUTER")) && IsAt(1, "APPLY")) throw new SqlError(40000, "CROSS/OUTER APPLY is not supported by the SQL Server stand-in.");
            else if (Is("PIVOT"))
            {
                _p++; ExpectOp("(");
                var pv = new PivotSrc { Src = left, Agg = Name() };
                ExpectOp("("); pv.ValueCol = MultiName()[^1]; ExpectOp(")");
                Expect("FOR"); pv.ForCol = MultiName()[^1]; Expect("IN"); ExpectOp("(");
                do pv.Values.Add(Cur.K == TK.Num || Cur.K == TK.Str ? Next().V : Name()); while (AcceptOp(","));
                ExpectOp(")"); ExpectOp(")");
                Accept("AS"); pv.Alias = Name();
                left = pv; continue;
            }
            if (kind == null) return left;
            var j = new JoinSrc { L = left, Kind = kind, R = TablePrimary() };
            if (kind != "CROSS") { Expect("ON"); j.On = ParseExpr(); }
            left = j;
        }
    }

    TableSrc TablePrimary(bool noAliasKeywords = false)
    {
        TableSrc src;
        if (IsOp("("))
        {
            if (IsAt(1, "SELECT") || IsAt(1, "WITH") || Peek().V == "(")
            {
                _p++; var sub = ParseSelect(); ExpectOp(")");
                src = new SubSrc { Q = sub };
            }
            else if (IsAt(1, "VALUES"))
            {
                _p++; var v = ParseValues(); ExpectOp(")");
                src = new SubSrc { Q = new Select { Body = v } };
            }
            else { _p++; src = ParseFrom(); ExpectOp(")"); return src; }
        }
        else if (Cur.K == TK.Var) src = new NamedSrc { Parts = new[] { Next().V } };
        else
        {
            var name = MultiName();
            if (IsOp("("))
            {
                _p++; var f = new FuncSrc { Name = name[^1] };
                if (!IsOp(")")) do f.Args.Add(ParseExpr()); while (AcceptOp(","));
                ExpectOp(")");
                src = f;
            }
            else src = new NamedSrc { Parts = name };
        }
        if (Accept("AS")) src.Alias = Name();
        else if (Cur.K == TK.QIdent || Cur.K == TK.Ident && !Reserved.Contains(Cur.V) && !StmtStart.Contains(Cur.V) && !(noAliasKeywords && (Is("SET") || Is("OUTPUT"))))
            src.Alias = Name();
        if (src is SubSrc ss && IsOp("(") && Peek().K is TK.Ident or TK.QIdent)
        {
            _p++; ss.Cols = new(); do ss.Cols.Add(Name()); while (AcceptOp(",")); ExpectOp(")");
        }
        if (Is("WITH") && Peek().V == "(") { _p++; SkipParens(); }
        return src;
    }

    void SkipParens()
    {
        ExpectOp("(");
        int depth = 1;
        while (depth > 0 && Cur.K != TK.End) { if (IsOp("(")) depth++; else if (IsOp(")")) depth--; _p++; }
    }

    // ---------------------------------------------------------------- expressions
    public Expr ParseExpr() => Or();

    Expr Or()
    {
        var l = And();
        while (Accept("OR")) l = new Binary { Op = "OR", L = l, R = And() };
        return l;
    }

    Expr And()
    {
        var l = NotExpr();
        while (Accept("AND")) l = new Binary { Op = "AND", L = l, R = NotExpr() };
        return l;
    }

    Expr NotExpr() => Accept("NOT") ? new Unary { Op = "NOT", E = NotExpr() } : Predicate();

    Expr Predicate()
    {
        if (Accept("EXISTS")) { ExpectOp("("); var q = ParseSelect(); ExpectOp(")"); return new Exists { Sub = q }; }
        var l = Additive();
        if (Cur.K == TK.Op && Cur.V is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=" or "!<" or "!>")
        {
            string op = Next().V;
            op = op switch { "!=" => "<>", "!<" => ">=", "!>" => "<=", _ => op };
            return new Binary { Op = op, L = l, R = Additive() };
        }
        bool not = false;
        if (Is("NOT") && (IsAt(1, "BETWEEN") || IsAt(1, "IN") || IsAt(1, "LIKE"))) { _p++; not = true; }
        if (Accept("BETWEEN")) { var lo = Additive(); Expect("AND"); return new Between { E = l, Lo = lo, Hi = Additive(), Not = not }; }
        if (Accept("IN"))
        {
            ExpectOp("(");
            var inl = new InList { E = l, Not = not };
            if (Is("SELECT") || Is("WITH")) inl.Sub = ParseSelect();
            else { inl.List = new(); do inl.List.Add(ParseExpr()); while (AcceptOp(",")); }
            ExpectOp(")");
            return inl;
        }
        if (Accept("LIKE"))
        {
            var lk = new Like { E = l, Pattern = Additive(), Not = not };
            if (Accept("ESCAPE")) lk.Escape = Additive();
            return lk;
        }
        if (Accept("IS")) { bool n = Accept("NOT"); Expect("NULL"); return new IsNull { E = l, Not = n }; }
        return l;
    }

    Expr Additive()
    {
        var l = Multiplicative();
        while (Cur.K == TK.Op && Cur.V is "+" or "-" or "&" or "|" or "^")
            l = new Binary { Op = Next().V, L = l, R = Multiplicative() };
        return l;
    }

    Expr Multiplicative()
    {
        var l = UnaryExpr();
        while (Cur.K == TK.Op && Cur.V is "*" or "/" or "%")
            l = new Binary { Op = Next().V, L = l, R = UnaryExpr() };
        return l;
    }

    Expr UnaryExpr()
    {
        if (Cur.K == TK.Op && Cur.V is "-" or "+" or "~")
        {
            string op = Next().V;
            var e = UnaryExpr();
            if (op == "-" && e is Lit { Value: long lv } lit) { lit.Value = -lv; return lit; }
            if (op == "-" && e is Lit { Value: double dv } lit2) { lit2.Value = -dv; return lit2; }
            return op == "+" ? e : new Unary { Op = op, E = e };
        }
        var p = ParsePrimary();
        while (Accept("COLLATE")) p = new Collate { E = p, Name = Name() };
        return p;
    }

    Expr ParsePrimary()
    {
        var t = Cur;
        switch (t.K)
        {
            case TK.Str: _p++; return new Lit { Value = t.V, Type = new SqlType(t.N ? "nvarchar" : "varchar", Math.Max(1, t.V.Length)) };
            case TK.Num:
                _p++;
                if (t.V.Contains('e') || t.V.Contains('E')) return new Lit { Value = double.Parse(t.V, CultureInfo.InvariantCulture), Type = SqlType.Float };
                if (t.V.Contains('.'))
                {
                    var parts = t.V.Split('.');
                    int scale = parts[1].Length, prec = Math.Max(1, parts[0].TrimStart('0').Length + scale);
                    var d = double.Parse(t.V, CultureInfo.InvariantCulture);
                    return new Lit { Value = d == Math.Floor(d) && Math.Abs(d) < 1e15 ? (object)(long)d : d, Type = new SqlType("decimal", 0, prec, scale) };
                }
                if (long.TryParse(t.V, NumberStyles.None, CultureInfo.InvariantCulture, out var l))
                    return new Lit { Value = l, Type = l <= int.MaxValue ? SqlType.Int : new SqlType("decimal", 0, t.V.Length, 0) };
                return new Lit { Value = double.Parse(t.V, CultureInfo.InvariantCulture), Type = new SqlType("decimal", 0, 38, 0) };
            case TK.Bin: _p++; return new Lit { Value = Convert.FromHexString(t.V.Length % 2 == 1 ? "0" + t.V : t.V), Type = SqlType.VarBinMax };
            case TK.Var: _p++; return new VarRef { Name = t.V };
            case TK.Op when t.V == "(":
                {
                    _p++;
                    if (Is("SELECT") || Is("WITH")) { var q = ParseSelect(); ExpectOp(")"); return new SubqueryExpr { Sub = q }; }
                    var e = ParseExpr();
                    ExpectOp(")");
                    return e;
                }
            case TK.Op when t.V == "*": _p++; return new ColRef { Star = true };
            case TK.Ident:
                {
                    string u = t.V.ToUpperInvariant();
                    if (u == "NULL") { _p++; return new Lit { Value = null, Type = SqlType.Int }; }
                    if (u == "CASE") return ParseCase();
                    if (u is "CAST" or "TRY_CAST" && Peek().V == "(")
                    {
                        _p += 2; var c = new CastExpr { E = ParseExpr(), Try = u == "TRY_CAST" };
                        Expect("AS"); c.Type = ParseType(); ExpectOp(")");
                        return c;
                    }
                    if (u is "CONVERT" or "TRY_CONVERT" && Peek().V == "(")
                    {
                        _p += 2; var c = new CastExpr { Type = ParseType(), Try = u == "TRY_CONVERT" };
                        ExpectOp(","); c.E = ParseExpr();
                        if (AcceptOp(",")) c.Style = ParseExpr();
                        ExpectOp(")");
                        return c;
                    }
                    if (u is "CURRENT_TIMESTAMP" or "CURRENT_USER" or "SESSION_USER" or "SYSTEM_USER" or "USER" && Peek().V != "(" && Peek().V != ".")
                    { _p++; return new Func { Name = u == "CURRENT_TIMESTAMP" ? "GETDATE" : u == "SYSTEM_USER" ? "SUSER_SNAME" : "USER_NAME" }; }
                    if (u == "DEFAULT") { _p++; return new DefaultExpr(); }
                    break;
                }
        }
        if (t.K is TK.Ident or TK.QIdent)
        {
            var parts = new List<string> { Name() };
            while (IsOp(".") && (Peek().K is TK.Ident or TK.QIdent || Peek().V == "*" || Peek().V == "."))
            {
                _p++;
                if (AcceptOp("*")) return new ColRef { Parts = parts.ToArray(), Star = true };
                if (IsOp(".")) { parts.Add(""); continue; }
                parts.Add(Name());
            }
            if (IsOp("(") && t.K == TK.Ident)
            {
                _p++;
                var f = new Func { Name = string.Join(".", parts.Where(x => x != "")).ToUpperInvariant() };
                if (f.Name is "DATEADD" or "DATEDIFF" or "DATEPART" or "DATENAME" or "DATEDIFF_BIG" or "DATETRUNC")
                {
                    f.Args.Add(new Lit { Value = Next().V.ToLowerInvariant(), Type = SqlType.NVarMax });
                    ExpectOp(",");
                }
                if (AcceptOp("*")) f.Star = true;
                else if (!IsOp(")"))
                {
                    if (Accept("DISTINCT")) f.Distinct = true; else Accept("ALL");
                    do f.Args.Add(ParseExpr()); while (AcceptOp(","));
                }
                ExpectOp(")");
                // The WITHIN GROUP ordering, as used with STRING_AGG, is parsed and dropped, so it
                // never reaches the Func node. SQL Server orders the aggregated values by it.
                if (Accept("WITHIN")) { Expect("GROUP"); ExpectOp("("); Expect("ORDER"); Expect("BY"); OrderList(); ExpectOp(")"); }
                if (Accept("OVER"))
                {
                    ExpectOp("(");
                    var o = new Over();
                    if (Accept("PARTITION")) { Expect("BY"); do o.PartitionBy.Add(ParseExpr()); while (AcceptOp(",")); }
                    if (Accept("ORDER")) { Expect("BY"); o.OrderBy = OrderList(); }
                    // A ROWS or RANGE frame is kept only as raw text up to the next closing
                    // parenthesis. Its bounds are not parsed, so a malformed frame is not rejected
                    // here as SQL Server would reject it.
                    if (Is("ROWS") || Is("RANGE")) { int s = _p; while (!IsOp(")")) _p++; o.Frame = Text(s, _p); }
                    ExpectOp(")");
                    f.Over = o;
                }
                return f;
            }
            return new ColRef { Parts = parts.ToArray() };
        }
        throw Err();
    }

    Expr ParseCase()
    {
        Expect("CASE");
        var c = new Case();
        if (!Is("WHEN")) c.Operand = ParseExpr();
        while (Accept("WHEN")) { var w = ParseExpr(); Expect("THEN"); c.Whens.Add((w, ParseExpr())); }
        if (Accept("ELSE")) c.Else = ParseExpr();
        Expect("END");
        return c;
    }

    public SqlType ParseType()
    {
        string name = Name();
        if (name.Equals("dbo", StringComparison.OrdinalIgnoreCase) || name.Equals("sys", StringComparison.OrdinalIgnoreCase)) { ExpectOp("."); name = Name(); }
        if (name.Equals("double", StringComparison.OrdinalIgnoreCase) && Accept("PRECISION")) name = "float";
        if ((name.Equals("national", StringComparison.OrdinalIgnoreCase)) && (Accept("CHAR") || Accept("CHARACTER"))) name = Accept("VARYING") ? "nvarchar" : "nchar";
        string? a = null, b = null;
        if (AcceptOp("("))
        {
            a = Next().V;
            if (AcceptOp(",")) b = Next().V;
            ExpectOp(")");
        }
        return SqlType.From(name, a, b);
    }

    // ---------------------------------------------------------------- DECLARE / SET / EXEC
    Stmt ParseDeclare()
    {
        Expect("DECLARE");
        var d = new DeclareStmt();
        do
        {
            if (Cur.K != TK.Var) throw Err();
            string v = Next().V;
            Accept("AS");
            if (Accept("TABLE"))
            {
                var td = new TableDef { Name = v };
                ParseTableElements(td);
                d.Vars.Add((v, null, null, td));
                continue;
            }
            // Cursor declarations raise an error here. SQL Server supports DECLARE ... CURSOR.
            if (Is("CURSOR")) throw new SqlError(40000, "Cursors are not supported by the SQL Server stand-in.");
            var type = ParseType();
            Expr? init = AcceptOp("=") ? ParseExpr() : null;
            d.Vars.Add((v, type, init, null));
        } while (AcceptOp(","));
        return d;
    }

    Stmt ParseSet()
    {
        int start = _p;
        Expect("SET");
        if (Cur.K == TK.Var)
        {
            var s = new SetVarStmt { Var = Next().V };
            var op = Next().V;
            if (op is not ("=" or "+=" or "-=" or "*=" or "/=")) throw Err();
            s.E = ParseExpr();
            if (op != "=") s.E = new Binary { Op = op[..1], L = new VarRef { Name = s.Var }, R = s.E };
            return s;
        }
        string opt = Name().ToUpperInvariant();
        if (opt == "IDENTITY_INSERT")
        {
            var st = new SetOptionStmt { Option = opt, Table = MultiName() };
            st.On = Next().V.Equals("ON", StringComparison.OrdinalIgnoreCase);
            return st;
        }
        if (opt is "NOCOUNT" or "FMTONLY" or "XACT_ABORT")
        {
            var st = new SetOptionStmt { Option = opt, On = Next().V.Equals("ON", StringComparison.OrdinalIgnoreCase) };
            return st;
        }
        // Every SET option other than IDENTITY_INSERT, NOCOUNT, FMTONLY and XACT_ABORT becomes a
        // NoopStmt here. That includes options such as ANSI_NULLS or TRANSACTION ISOLATION LEVEL,
        // which SQL Server applies to the session.
        return new NoopStmt { Text = SkipStatement(start) };
    }

    Stmt ParseExec()
    {
        _p++;
        var st = new ExecStmt();
        if (IsOp("("))
        {
            _p++; st.Dynamic = ParseExpr(); ExpectOp(")");
            if (Is("AS") && (IsAt(1, "USER") || IsAt(1, "LOGIN"))) { _p += 2; ExpectOp("="); _p++; }
            return st;
        }
        if (Cur.K == TK.Var && Peek().V == "=") { st.ReturnVar = Next().V; _p++; }
        st.Proc = Cur.K == TK.Var ? new[] { Next().V } : MultiName();
        if (Cur.K == TK.End || IsOp(";") || Cur.K == TK.Ident && StmtStart.Contains(Cur.V)) return st;
        do
        {
            var a = new ExecArg();
            if (Cur.K == TK.Var && Peek().V == "=" && Peek().K == TK.Op) { a.Name = Next().V; _p++; }
            if (Accept("DEFAULT")) a.E = null;
            else if (Cur.K == TK.Ident && !Is("NULL") && Peek().V != "(" && Peek().V != ".") a.E = new Lit { Value = Next().V, Type = SqlType.NVarMax };
            else a.E = ParseExpr();
            if (Accept("OUTPUT") || Accept("OUT")) a.Output = true;
            st.Args.Add(a);
        } while (AcceptOp(","));
        if (Accept("WITH")) { do { Name(); } while (AcceptOp(",")); }
        return st;
    }

    // ---------------------------------------------------------------- DDL
    Stmt ParseCreate(int start)
    {
        Expect("CREATE");
        bool orAlter = false;
        if (Accept("OR")) { Expect("ALTER"); orAlter = true; }
        if (Accept("TABLE"))
        {
            var name = MultiName();
            var td = new TableDef { Name = name[^1] };
            ParseTableElements(td);
            while (Accept("ON") || Accept("TEXTIMAGE_ON")) Name();
            return new CreateTableStmt { Name = name, Def = td };
        }
        if (Is("UNIQUE") || Is("INDEX") || Is("CLUSTERED") || Is("NONCLUSTERED"))
        {
            var ix = new IndexDef { Unique = Accept("UNIQUE") };
            if (!Accept("CLUSTERED")) Accept("NONCLUSTERED");
            Expect("INDEX");
            ix.Name = Name(); Expect("ON"); ix.Table = MultiName()[^1];
            ix.Cols = NameList(true);
            // INCLUDE columns are parsed and dropped, and so is the filegroup after ON. The
            // IndexDef therefore holds only the key columns and the filter, while SQL Server
            // stores the included columns in the index.
            if (Accept("INCLUDE")) NameList(false);
            if (Accept("WHERE")) { int s = _p; ParseExpr(); ix.Where = Text(s, _p); }
            if (Accept("WITH")) SkipParens();
            if (Accept("ON")) Name();
            return new CreateIndexStmt { Def = ix };
        }
        if (Accept("PROCEDURE") || Accept("PROC")) return ParseProcBody(start, orAlter);
        if (Accept("VIEW"))
        {
            var name = MultiName();
            if (IsOp("(")) NameList(false);
            if (Accept("WITH")) Name();
            Expect("AS");
            return new CreateProcStmt { Name = name, IsView = true, ViewQuery = ParseSelect(), Text = Text(start, _p), OrAlter = orAlter };
        }
        if (Accept("DATABASE")) { var n = Name(); SkipStatement(_p); return new CreateDbStmt { Name = n }; }
        if (Accept("LOGIN"))
        {
            var l = new LoginStmt { Kind = "CREATE LOGIN", Name = Name() };
            if (Accept("WITH"))
            {
                do
                {
                    string opt = Name();
                    ExpectOp("=");
                    var v = Next();
                    if (opt.Equals("PASSWORD", StringComparison.OrdinalIgnoreCase)) { l.Password = v.V; while (Is("MUST_CHANGE") || Is("HASHED")) _p++; }
                } while (AcceptOp(","));
            }
            else SkipStatement(_p);
            return l;
        }
        if (Accept("USER"))
        {
            var l = new LoginStmt { Kind = "CREATE USER", Name = Name() };
            if (Accept("FOR") || Accept("FROM")) { Expect("LOGIN"); l.Login = Name(); }
            else if (Accept("WITHOUT")) Expect("LOGIN");
            if (Accept("WITH")) SkipStatement(_p);
            return l;
        }
        if (Accept("ROLE")) { var l = new LoginStmt { Kind = "CREATE ROLE", Name = Name() }; if (Accept("AUTHORIZATION")) Name(); return l; }
        if (Accept("SCHEMA") || Accept("STATISTICS") || Accept("TRIGGER") || Accept("FUNCTION") || Accept("TYPE") || Accept("SEQUENCE") || Accept("SYNONYM"))
            return new NoopStmt { Text = SkipStatement(start) };
        throw Err();
    }

    CreateProcStmt ParseProcBody(int start, bool orAlter)
    {
        var st = new CreateProcStmt { Name = MultiName(), OrAlter = orAlter };
        bool paren = AcceptOp("(");
        while (Cur.K == TK.Var)
        {
            var p = new ProcParam { Name = Next().V };
            Accept("AS");
            p.Type = ParseType();
            if (Accept("VARYING")) { }
            if (AcceptOp("=")) p.Default = ParseExpr();
            if (Accept("OUTPUT") || Accept("OUT")) p.Output = true;
            Accept("READONLY");
            st.Params.Add(p);
            if (!AcceptOp(",")) break;
        }
        if (paren) ExpectOp(")");
        if (Accept("WITH")) { do Name(); while (AcceptOp(",")); }
        Expect("AS");
        while (Cur.K != TK.End && !(Is("GO") && Cur.LineStart))
        {
            if (AcceptOp(";")) continue;
            st.Body.Add(Statement());
        }
        st.Text = Text(start, _p);
        return st;
    }

    List<string> NameList(bool allowOrder)
    {
        ExpectOp("(");
        var l = new List<string>();
        do { l.Add(Name()); if (allowOrder && !Accept("ASC")) Accept("DESC"); } while (AcceptOp(","));
        ExpectOp(")");
        return l;
    }

    void ParseTableElements(TableDef td)
    {
        ExpectOp("(");
        do
        {
            if (IsOp(")")) break;
            if (Is("CONSTRAINT") || Is("PRIMARY") || Is("FOREIGN") || Is("UNIQUE") || Is("CHECK") || Is("INDEX")) TableConstraint(td);
            else td.Columns.Add(ColumnDefinition(td));
        } while (AcceptOp(","));
        ExpectOp(")");
    }

    ColumnDef ColumnDefinition(TableDef td)
    {
        var c = new ColumnDef { Name = Name() };
        // Computed columns raise an error here. SQL Server supports them.
        if (Accept("AS")) throw new SqlError(40000, "Computed columns are not supported by the SQL Server stand-in.");
        int ts = _p;
        ParseType();
        c.Type = Text(ts, _p);
        string? cname = null;
        while (true)
        {
            // A seed and increment given as IDENTITY(seed, increment) are skipped, so the
            // ColumnDef records only that the column is an identity. SQL Server numbers rows from
            // the given seed by the given step.
            if (Accept("IDENTITY")) { c.Identity = true; if (IsOp("(")) SkipParens(); }
            else if (Accept("NOT")) { Expect("NULL"); c.Nullable = false; }
            else if (Accept("NULL")) c.Nullable = true;
            else if (Accept("CONSTRAINT")) cname = Name();
            else if (Accept("DEFAULT")) { int s = _p; ParseExpr(); c.Default = Text(s, _p); c.DefaultName = cname; }
            else if (Accept("PRIMARY")) { Expect("KEY"); if (!Accept("CLUSTERED")) Accept("NONCLUSTERED"); td.Pk = new() { c.Name }; td.PkName = cname ?? $"PK_{td.Name}"; }
            else if (Accept("UNIQUE")) { if (!Accept("CLUSTERED")) Accept("NONCLUSTERED"); td.Uniques.Add(new UniqueDef { Name = cname ?? $"UQ_{td.Name}_{c.Name}", Cols = new() { c.Name } }); }
            else if (Is("REFERENCES") || Is("FOREIGN"))
            {
                if (Accept("FOREIGN")) Expect("KEY");
                var fk = References(cname ?? $"FK_{td.Name}_{c.Name}");
                fk.Cols = new() { c.Name };
                td.Fks.Add(fk);
            }
            else if (Accept("COLLATE")) Name();
            else if (Accept("CHECK")) { int s = _p; SkipParens(); td.Checks.Add(Text(s, _p)); }
            else if (Accept("ROWGUIDCOL") || Accept("SPARSE")) { }
            else break;
        }
        return c;
    }

    ForeignKeyDef References(string name)
    {
        Expect("REFERENCES");
        var fk = new ForeignKeyDef { Name = name, RefTable = MultiName()[^1] };
        if (IsOp("(")) fk.RefCols = NameList(false);
        while (Accept("ON"))
        {
            bool del = Accept("DELETE"); if (!del) Expect("UPDATE");
            string act = Accept("CASCADE") ? "CASCADE" : Accept("NO") ? (Expect2("ACTION"), "NO ACTION").Item2 : Accept("SET") ? (Accept("NULL") ? "SET NULL" : (Expect2("DEFAULT"), "SET DEFAULT").Item2) : throw Err();
            if (del) fk.OnDelete = act; else fk.OnUpdate = act;
        }
        if (Accept("NOT")) { Expect("FOR"); Expect("REPLICATION"); }
        return fk;
    }
    int Expect2(string kw) { Expect(kw); return 0; }

    void TableConstraint(TableDef td)
    {
        string? name = Accept("CONSTRAINT") ? Name() : null;
        if (Accept("PRIMARY"))
        {
            Expect("KEY"); if (!Accept("CLUSTERED")) Accept("NONCLUSTERED");
            td.Pk = NameList(true); td.PkName = name ?? $"PK_{td.Name}";
            if (Accept("WITH")) SkipParens();
        }
        else if (Accept("UNIQUE"))
        {
            if (!Accept("CLUSTERED")) Accept("NONCLUSTERED");
            td.Uniques.Add(new UniqueDef { Name = name ?? $"UQ_{td.Name}_{td.Uniques.Count}", Cols = NameList(true) });
        }
        else if (Accept("FOREIGN"))
        {
            Expect("KEY");
            var cols = NameList(false);
            var fk = References(name ?? $"FK_{td.Name}_{td.Fks.Count}");
            fk.Cols = cols;
            td.Fks.Add(fk);
        }
        else if (Accept("CHECK")) { int s = _p; SkipParens(); td.Checks.Add(Text(s, _p)); }
        else if (Accept("DEFAULT"))
        {
            int s = _p; ParseExpr(); string e = Text(s, _p); Expect("FOR"); string col = Name();
            var c = td.Col(col) ?? new ColumnDef { Name = col };
            c.Default = e; c.DefaultName = name;
            if (td.Col(col) == null) td.Columns.Add(c);
        }
        else if (Accept("INDEX")) { Name(); NameList(true); }
        else throw Err();
    }

    Stmt ParseAlter(int start)
    {
        Expect("ALTER");
        if (Accept("TABLE"))
        {
            var st = new AlterTableStmt { Name = MultiName() };
            if (Accept("ADD"))
            {
                st.Action = "ADD";
                st.Add.Name = st.Name[^1];
                do
                {
                    if (Is("CONSTRAINT") || Is("PRIMARY") || Is("FOREIGN") || Is("UNIQUE") || Is("CHECK") || Is("DEFAULT")) TableConstraint(st.Add);
                    else st.Add.Columns.Add(ColumnDefinition(st.Add));
                } while (AcceptOp(","));
                return st;
            }
            if (Accept("DROP"))
            {
                if (Accept("COLUMN")) st.Action = "DROPCOLUMN";
                else { Accept("CONSTRAINT"); st.Action = "DROPCONSTRAINT"; }
                if (Accept("IF")) { Expect("EXISTS"); st.IfExists = true; }
                do st.Drop.Add(Name()); while (AcceptOp(","));
                return st;
            }
            if (Accept("ALTER"))
            {
                Expect("COLUMN");
                st.Action = "ALTERCOLUMN";
                st.Alter = ColumnDefinition(st.Add);
                return st;
            }
            // Any other ALTER TABLE action, such as enabling or disabling a constraint, is skipped
            // and marked NOOP. SQL Server performs it.
            st.Action = "NOOP";
            SkipStatement(_p);
            return st;
        }
        if (Accept("PROCEDURE") || Accept("PROC")) return ParseProcBody(start, true);
        if (Accept("VIEW"))
        {
            var name = MultiName();
            Expect("AS");
            return new CreateProcStmt { Name = name, IsView = true, ViewQuery = ParseSelect(), Text = "CREATE VIEW" + Text(start, _p)["ALTER VIEW".Length..], OrAlter = true };
        }
        if (Accept("ROLE"))
        {
            var l = new LoginStmt { Kind = "ALTER ROLE", Role = Name() };
            if (Accept("ADD")) { Expect("MEMBER"); l.Name = Name(); }
            else if (Accept("DROP")) { Expect("MEMBER"); l.Name = Name(); l.Kind = "DROP MEMBER"; }
            return l;
        }
        if (Accept("LOGIN"))
        {
            var l = new LoginStmt { Kind = "ALTER LOGIN", Name = Name() };
            if (Accept("WITH") && Accept("PASSWORD")) { ExpectOp("="); l.Password = Next().V; }
            SkipStatement(_p);
            return l;
        }
        return new NoopStmt { Text = SkipStatement(start) };
    }

    Stmt ParseDrop()
    {
        Expect("DROP");
        var st = new DropStmt { Kind = Name().ToUpperInvariant() };
        if (st.Kind == "PROC") st.Kind = "PROCEDURE";
        // DROP of a kind not listed here, such as SCHEMA or FUNCTION, is skipped and marked NOOP.
        // SQL Server drops the object.
        if (st.Kind is not ("TABLE" or "INDEX" or "PROCEDURE" or "VIEW" or "DATABASE" or "LOGIN" or "USER" or "ROLE")) { SkipStatement(_p); st.Kind = "NOOP"; return st; }
        if (Accept("IF")) { Expect("EXISTS"); st.IfExists = true; }
        do
        {
            st.Names.Add(MultiName());
            if (st.Kind == "INDEX" && Accept("ON")) st.OnTable = MultiName();
        } while (AcceptOp(","));
        return st;
    }
}
