// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: T-SQL tokens and statement splitting.
using System.Text;
namespace SqlServerStandIn;

/// <summary>
/// Turns T-SQL text into typed tokens and merges dotted identifier chains into single Name tokens.
/// It then groups those tokens into statements, nesting IF/ELSE and BEGIN…END blocks, and ends a
/// simple statement at ';' or at a keyword that starts another statement. SplitGo cuts a script
/// into batches at lines that hold only GO.
/// </summary>
enum TK { Word, Name, Str, Num, Param, GlobalVar, Op }

sealed class Tok(TK k, string t, string[]? parts = null)
{
    public TK K = k; public string T = t; public string[] Parts = parts ?? [t]; public bool N;
    public string U => K == TK.Word ? T.ToUpperInvariant() : "";
    public bool Is(string w) => K == TK.Word && T.Equals(w, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string o) => K == TK.Op && T == o;
    public override string ToString() => K == TK.Name ? string.Join(".", Parts.Select(p => "[" + p + "]")) : K == TK.Str ? (N ? "N'" : "'") + T.Replace("'", "''") + "'" : T;
}

sealed class Stmt
{
    public List<Tok> T = []; public string Kind = "";
    public List<Tok>? Cond; public Stmt? Then, Else; public List<Stmt>? Block;
}

static class Lexer
{
    public static List<Tok> Lex(string s)
    {
        var raw = new List<(Tok t, bool dotBefore)>(); var r = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int depth = 0;
                // An unclosed block comment silently swallows the rest of the input in this stub,
                // whereas SQL Server rejects the batch with a missing end comment mark error.
                do { if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; } else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; } else i++; } while (i < n && depth > 0);
                continue;
            }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
            {
                bool nn = c != '\''; if (nn) i++;
                var sb = new StringBuilder(); i++;
                // An unclosed string literal silently runs to the end of the input in this stub,
                // whereas SQL Server reports an unclosed quotation mark.
                while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                r.Add(new Tok(TK.Str, sb.ToString()) { N = nn }); continue;
            }
            // Double-quoted text always becomes an identifier in this stub, whereas SQL Server
            // reads it as a string literal when QUOTED_IDENTIFIER is OFF.
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"'; var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                r.Add(new Tok(TK.Name, sb.ToString())); continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                int st = i;
                if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X')) { i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++; r.Add(new Tok(TK.Num, s[st..i])); continue; }
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < n && char.IsDigit(s[i + 2])))) { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                r.Add(new Tok(TK.Num, s[st..i])); continue;
            }
            if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
            {
                int st = i; i++;
                if (c == '@' && i < n && s[i] == '@') i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '$' || s[i] == '#')) i++;
                var w = s[st..i];
                r.Add(new Tok(w.StartsWith("@@") ? TK.GlobalVar : w[0] == '@' ? TK.Param : TK.Word, w)); continue;
            }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<>" or "!=" or ">=" or "<=" or "!<" or "!>" or "+=" or "-=" or "*=" or "/=") { r.Add(new Tok(TK.Op, two)); i += 2; continue; }
            r.Add(new Tok(TK.Op, c.ToString())); i++;
        }
        // merge dotted identifier chains (a.b, [a].[b].[c], t0.*, db..t) into one Name token
        var o = new List<Tok>();
        for (int k = 0; k < r.Count; k++)
        {
            var t = r[k];
            bool ident = t.K == TK.Name || (t.K == TK.Word && !Keywords.Contains(t.U));
            bool startsDot = t.IsOp(".") && k + 1 < r.Count && (r[k + 1].K == TK.Name || r[k + 1].IsOp(".") || r[k + 1].K == TK.Word) && (o.Count == 0 || o[^1].K is TK.Word or TK.Op && !o[^1].IsOp(")"));
            if (!ident && !startsDot) { o.Add(t); continue; }
            var parts = new List<string>(); bool anyName = t.K == TK.Name;
            if (startsDot) { parts.Add(""); k--; }
            else parts.Add(t.T);
            while (k + 1 < r.Count && r[k + 1].IsOp("."))
            {
                var nx = k + 2 < r.Count ? r[k + 2] : null;
                if (nx != null && (nx.K == TK.Name || nx.K == TK.Word || nx.IsOp("*"))) { parts.Add(nx.T); k += 2; anyName = true; }
                else if (nx != null && nx.IsOp(".")) { parts.Add(""); k++; anyName = true; }
                else break;
            }
            if (parts.Count == 1 && !anyName) o.Add(t);
            else o.Add(new Tok(TK.Name, parts[^1], [.. parts]));
        }
        return o;
    }

    // words that are never identifiers in what the program sends (so "a.b" chains start only at identifiers)
    public static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT","FROM","WHERE","AND","OR","NOT","IN","IS","NULL","AS","ON","JOIN","INNER","LEFT","RIGHT","FULL","OUTER","CROSS",
        "GROUP","BY","ORDER","HAVING","UNION","ALL","DISTINCT","TOP","INSERT","INTO","VALUES","UPDATE","SET","DELETE","MERGE","USING",
        "WHEN","THEN","ELSE","END","CASE","EXISTS","LIKE","ESCAPE","BETWEEN","CREATE","TABLE","INDEX","ALTER","DROP","ADD","TRUNCATE",
        "IF","BEGIN","DECLARE","EXEC","EXECUTE","OUTPUT","WITH","ASC","DESC","OFFSET","FETCH","NEXT","ROWS","ROW","ONLY","PRIMARY","KEY",
        "IDENTITY","DEFAULT","CONSTRAINT","REFERENCES","FOREIGN","UNIQUE","CLUSTERED","NONCLUSTERED","CAST","CONVERT","COLLATE","PRINT",
        "EXCEPT","INTERSECT","MATCHED","FOR","GO","USE","COMMIT","ROLLBACK","TRAN","TRANSACTION","SEQUENCE","RETURN","PERCENT","TIES","OPTION" };

    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT","INSERT","UPDATE","DELETE","MERGE","SET","DECLARE","IF","ELSE","BEGIN","END","CREATE","ALTER","DROP","TRUNCATE","EXEC","EXECUTE",
        "PRINT","USE","COMMIT","ROLLBACK","RETURN","GO","WITH","SAVE" };

    public static List<Stmt> Parse(List<Tok> ts)
    {
        int i = 0; var r = new List<Stmt>();
        while (i < ts.Count) { var s = ParseStmt(ts, ref i); if (s != null) r.Add(s); }
        return r;
    }

    static Stmt? ParseStmt(List<Tok> ts, ref int i)
    {
        while (i < ts.Count && ts[i].IsOp(";")) i++;
        if (i >= ts.Count) return null;
        var k = ts[i].U;
        if (k == "IF")
        {
            i++; var st = new Stmt { Kind = k, Cond = Take(ts, ref i, "IF") };
            st.Then = ParseStmt(ts, ref i);
            while (i < ts.Count && ts[i].IsOp(";")) i++;
            if (i < ts.Count && ts[i].Is("ELSE")) { i++; st.Else = ParseStmt(ts, ref i); }
            return st;
        }
        if (k == "BEGIN" && !(i + 1 < ts.Count && (ts[i + 1].Is("TRAN") || ts[i + 1].Is("TRANSACTION"))))
        {
            i++; var st = new Stmt { Kind = "BLOCK", Block = [] };
            while (true)
            {
                while (i < ts.Count && ts[i].IsOp(";")) i++;
                if (i >= ts.Count) break;
                if (ts[i].Is("END")) { i++; break; }
                var s = ParseStmt(ts, ref i); if (s != null) st.Block.Add(s);
            }
            return st;
        }
        int start = i; i++;
        var body = Take(ts, ref i, k); body.Insert(0, ts[start]);
        return new Stmt { Kind = k == "EXECUTE" ? "EXEC" : k, T = body };
    }

    // tokens of one simple statement (after its first word) up to ';' or the start of the next statement
    static List<Tok> Take(List<Tok> ts, ref int i, string kind)
    {
        var r = new List<Tok>(); int depth = 0, cases = 0; bool seenSet = false;
        for (; i < ts.Count; i++)
        {
            var t = ts[i];
            if (t.IsOp("(")) depth++;
            else if (t.IsOp(")")) depth--;
            else if (depth == 0)
            {
                if (t.IsOp(";")) { i++; break; }
                if (t.Is("CASE")) cases++;
                else if (t.Is("END") && cases > 0) cases--;
                else if (cases == 0 && t.K == TK.Word && Starters.Contains(t.T))
                {
                    var u = t.U; var prev = r.Count > 0 ? r[^1] : null;
                    bool cont = u switch
                    {
                        "SELECT" => kind is "INSERT" or "CREATE" or "WITH" or "DECLARE" || prev != null && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")),
                        "SET" => kind is "MERGE" or "ALTER" || (kind == "UPDATE" && !seenSet),
                        "INSERT" or "UPDATE" or "DELETE" => kind == "MERGE",
                        "DROP" or "ADD" => kind == "ALTER",
                        "IF" => kind is "DROP" or "CREATE" && prev != null && (prev.Is("TABLE") || prev.Is("INDEX") || prev.Is("SEQUENCE") || prev.Is("VIEW")),
                        "WITH" => kind != "IF" || prev == null,
                        _ => false
                    };
                    if (u == "SET") seenSet = true;
                    if (!cont) break;
                }
            }
            r.Add(t);
        }
        return r;
    }

    // the GO-separated batches of a script
    public static IEnumerable<string> SplitGo(string script)
    {
        var sb = new StringBuilder();
        foreach (var line in script.Split('\n'))
        {
            // A line such as "GO 3" is not a separator in this stub and stays in the batch,
            // whereas sqlcmd and SSMS run the batch that many times.
            if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase)) { if (sb.Length > 0) yield return sb.ToString(); sb.Clear(); }
            else sb.Append(line).Append('\n');
        }
        if (sb.ToString().Trim().Length > 0) yield return sb.ToString();
    }
}
