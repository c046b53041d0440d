// SQL Server stand-in (over SQLite): translates the product's T-SQL into SQLite with the same effect.
// Generic rules first: table hints dropped, [x] -> "x", Schema.Table -> Table, N'..' -> '..', ISNULL -> IFNULL,
// GETUTCDATE()/SYSUTCDATETIME()/GETDATE()/SYSDATETIME()/NEWID(), SELECT TOP (n) -> LIMIT n, DELETE TOP (n),
// decimal parameters compared as numbers. Then the statement shapes that SQLite has no twin for:
// IF / ELSE / BEGIN ... END with @@ROWCOUNT (run step by step by TSqlBatch), UPDATE alias ... FROM Table alias
// CROSS APPLY (SELECT aggregate AS x ...) t, and MERGE ... USING ... WHEN [NOT] MATCHED ... OUTPUT inserted.x.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn.EntityFrameworkCore;

internal enum TokenKind { Space, Word, Name, String, Number, Parameter, Symbol }

internal readonly record struct Token(TokenKind Kind, string Text, bool Bracketed = false)
{
    public bool Is(string word) => Kind == TokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Text == symbol;
    public bool IsIdentifier => Kind is TokenKind.Word or TokenKind.Name;
    public string Identifier => Kind == TokenKind.Name ? Text[1..^1].Replace("\"\"", "\"") : Text;
    public static Token Raw(string text) => new(TokenKind.Symbol, text);
}

/// <summary>One step of a translated statement: a SQLite statement that changes rows, or one that returns them.</summary>
internal sealed record TSqlStep(string Sql, bool ReturnsRows);

internal static class TSqlTranslator
{
    private static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOLOCK", "UPDLOCK", "HOLDLOCK", "SERIALIZABLE", "ROWLOCK", "PAGLOCK", "TABLOCK", "TABLOCKX", "XLOCK",
        "READPAST", "READCOMMITTED", "READCOMMITTEDLOCK", "REPEATABLEREAD", "READUNCOMMITTED", "NOWAIT"
    };

    private const string UtcNow = "strftime('%Y-%m-%d %H:%M:%f', 'now')";
    private const string NewGuid = "upper(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-' || "
        + "substr('89AB', 1 + (abs(random()) % 4), 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))";

    private static readonly Dictionary<string, string> Functions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GETUTCDATE"] = UtcNow,
        ["SYSUTCDATETIME"] = UtcNow,
        ["GETDATE"] = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')",
        ["SYSDATETIME"] = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')",
        ["NEWID"] = NewGuid,
        ["NEWSEQUENTIALID"] = NewGuid
    };

    public static List<Token> Lex(string sql)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            var start = i;
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            if (char.IsWhiteSpace(c))
            {
                while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                tokens.Add(new(TokenKind.Space, sql[start..i]));
            }
            else if (c == '-' && next == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                tokens.Add(new(TokenKind.Space, " "));
            }
            else if (c == '/' && next == '*')
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                tokens.Add(new(TokenKind.Space, " "));
            }
            else if (c == '\'' || (c is 'N' or 'n' && next == '\''))
            {
                if (c != '\'') start = ++i;
                i = EndOfQuoted(sql, i, '\'');
                tokens.Add(new(TokenKind.String, sql[start..i]));
            }
            else if (c == '"')
            {
                i = EndOfQuoted(sql, i, '"');
                tokens.Add(new(TokenKind.Name, sql[start..i]));
            }
            else if (c == '[')
            {
                i = EndOfQuoted(sql, i, ']');
                var name = sql[(start + 1)..(i - 1)].Replace("]]", "]");
                tokens.Add(new(TokenKind.Name, "\"" + name.Replace("\"", "\"\"") + "\"", Bracketed: true));
            }
            else if (c == '@')
            {
                i++;
                if (next == '@') i++;
                while (i < sql.Length && IsWordChar(sql[i])) i++;
                tokens.Add(new(TokenKind.Parameter, sql[start..i]));
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                tokens.Add(new(TokenKind.Number, sql[start..i]));
            }
            else if (IsWordChar(c))
            {
                while (i < sql.Length && IsWordChar(sql[i])) i++;
                tokens.Add(new(TokenKind.Word, sql[start..i]));
            }
            else
            {
                i += string.Concat(c, next) is "<=" or ">=" or "<>" or "!=" or "||" ? 2 : 1;
                tokens.Add(new(TokenKind.Symbol, sql[start..i]));
            }
        }
        return tokens;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '$' or '#';

    private static int EndOfQuoted(string sql, int open, char close)
    {
        for (var j = open + 1; j < sql.Length; j++)
            if (sql[j] == close)
            {
                if (j + 1 < sql.Length && sql[j + 1] == close) j++;
                else return j + 1;
            }
        return sql.Length;
    }

    public static string Emit(IEnumerable<Token> tokens) => string.Concat(tokens.Select(t => t.Text)).Trim();

    public static int NextNonSpace(List<Token> t, int i)
    {
        while (i < t.Count && t[i].Kind == TokenKind.Space) i++;
        return i;
    }

    public static int MatchParen(List<Token> t, int open)
    {
        for (int i = open, depth = 0; i < t.Count; i++)
            if (t[i].IsSymbol("(")) depth++;
            else if (t[i].IsSymbol(")") && --depth == 0) return i;
        throw new NotSupportedException("SQL Server stand-in: unbalanced parentheses in T-SQL.");
    }

    /// <summary>Index of the first token at paren depth 0 (from <paramref name="from"/>) that <paramref name="stop"/> accepts, else t.Count.</summary>
    public static int FindTop(List<Token> t, int from, Func<Token, bool> stop)
    {
        for (int i = from, depth = 0; i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) depth++;
            else if (t[i].IsSymbol(")")) depth--;
            else if (depth == 0 && stop(t[i])) return i;
        }
        return t.Count;
    }

    public static List<List<Token>> SplitTop(List<Token> t, string separator)
    {
        var parts = new List<List<Token>>();
        var start = 0;
        for (int i; (i = FindTop(t, start, k => k.IsSymbol(separator))) < t.Count; start = i + 1)
            parts.Add(t[start..i]);
        parts.Add(t[start..]);
        return parts;
    }

    /// <summary>
    /// The generic rules, token by token. <paramref name="rowCount"/> stands for @@ROWCOUNT; parameters named in
    /// <paramref name="decimalParameters"/> are compared as numbers (EF binds decimals as TEXT).
    /// </summary>
    public static List<Token> Generic(List<Token> t, StandInModelInfo model, ISet<string> decimalParameters, int rowCount)
    {
        var o = new List<Token>(t.Count);
        for (var i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.Is("WITH") && TableHintEnd(t, i) is int hintEnd)
            {
                while (o.Count > 0 && o[^1].Kind == TokenKind.Space) o.RemoveAt(o.Count - 1);
                // A table hint such as UPDLOCK or HOLDLOCK is removed together with its WITH, so
                // none of the row or range locks it asks SQL Server for are taken.
                i = hintEnd;
                continue;
            }
            if ((k.Kind == TokenKind.Word || k.Bracketed) && i + 2 < t.Count && t[i + 1].IsSymbol(".") && t[i + 2].IsIdentifier
                && !(i > 0 && t[i - 1].IsSymbol(".")) && model.Schemas.Contains(k.Identifier))
            {
                i++;
                continue;
            }
            var open = NextNonSpace(t, i + 1);
            if (k.Kind == TokenKind.Word && open < t.Count && t[open].IsSymbol("("))
            {
                // IFNULL returns its chosen value unchanged, while SQL Server's ISNULL converts
                // the result to the type of its first argument, which can truncate or round it.
                if (k.Is("ISNULL")) k = new(TokenKind.Word, "IFNULL");
                else if (Functions.TryGetValue(k.Text, out var function) && NextNonSpace(t, open + 1) is var close
                         && close < t.Count && t[close].IsSymbol(")"))
                {
                    o.Add(Token.Raw(function));
                    i = close;
                    continue;
                }
            }
            if (k.Kind == TokenKind.Parameter)
            {
                if (k.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                    k = new(TokenKind.Number, rowCount.ToString(CultureInfo.InvariantCulture));
                else if (decimalParameters.Contains(k.Text.TrimStart('@')))
                    k = Token.Raw($"CAST({k.Text} AS REAL)");
            }
            o.Add(k);
        }
        return Top(o);
    }

    private static int? TableHintEnd(List<Token> t, int with)
    {
        var i = NextNonSpace(t, with + 1);
        if (i >= t.Count || !t[i].IsSymbol("(")) return null;
        while (true)
        {
            i = NextNonSpace(t, i + 1);
            if (i >= t.Count || t[i].Kind != TokenKind.Word || !TableHints.Contains(t[i].Text)) return null;
            i = NextNonSpace(t, i + 1);
            if (i < t.Count && t[i].IsSymbol(")")) return i;
            if (i >= t.Count || !t[i].IsSymbol(",")) return null;
        }
    }

    /// <summary>SELECT [DISTINCT] TOP (n) ... -> SELECT [DISTINCT] ... LIMIT n, at any depth.</summary>
    private static List<Token> Top(List<Token> t)
    {
        for (var i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("SELECT")) continue;
            var top = NextNonSpace(t, i + 1);
            if (top < t.Count && (t[top].Is("DISTINCT") || t[top].Is("ALL"))) top = NextNonSpace(t, top + 1);
            if (top >= t.Count || !t[top].Is("TOP")) continue;
            var (limit, after) = TopCount(t, top);
            var end = after;
            for (var depth = 0; end < t.Count; end++)
            {
                if (t[end].IsSymbol("(")) depth++;
                else if (t[end].IsSymbol(")") && depth-- == 0) break;
                else if (depth == 0 && t[end].IsSymbol(";")) break;
            }
            t = [.. t[..top], .. t[after..end], Token.Raw(" LIMIT " + limit + " "), .. t[end..]];
        }
        return t;
    }

    private static (string Limit, int After) TopCount(List<Token> t, int top)
    {
        var i = NextNonSpace(t, top + 1);
        if (!t[i].IsSymbol("(")) return (t[i].Text, i + 1);
        var close = MatchParen(t, i);
        return (Emit(t[(i + 1)..close]), close + 1);
    }

    /// <summary>Translates one T-SQL statement (generic rules already applied) into the SQLite steps that do its work.</summary>
    public static List<TSqlStep> Statement(List<Token> t, StandInModelInfo model)
    {
        var first = NextNonSpace(t, 0);
        if (first >= t.Count) return [];
        if (t[first].Is("MERGE")) return Merge(t, first, model);
        if (t[first].Is("UPDATE")) return [new(Update(t, first, model), false)];
        if (t[first].Is("DELETE")) return [new(Delete(t, first), false)];
        return [new(Emit(t), t[first].Is("SELECT") || t[first].Is("WITH"))];
    }

    /// <summary>
    /// UPDATE alias SET ... FROM Table alias CROSS APPLY (SELECT expr AS x FROM ...) t WHERE ...
    /// -> UPDATE Table AS alias SET ... WHERE ..., with t.x replaced by the scalar subquery (SELECT expr FROM ...).
    /// A value set into a decimal(p,s) column is rounded to s places, as SQL Server stores it.
    /// </summary>
    private static string Update(List<Token> t, int update, StandInModelInfo model)
    {
        var set = FindTop(t, update, k => k.Is("SET"));
        var from = FindTop(t, set, k => k.Is("FROM"));
        var where = FindTop(t, set, k => k.Is("WHERE"));
        var target = Emit(t[(update + 1)..set]);
        var table = target;
        var applied = new Dictionary<(string, string), string>(TupleComparer);
        if (from < t.Count && from < where)
        {
            var source = t[(from + 1)..where];
            var apply = FindTop(source, 0, k => k.Is("CROSS"));
            var (name, alias) = NameAndAlias(source[..apply]);
            if (alias == null || !alias.Equals(target.Trim('"'), StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("SQL Server stand-in: UPDATE ... FROM is translated only for UPDATE alias ... FROM Table alias.");
            table = name;
            target = $"{name} AS {alias}";
            while (apply < source.Count)
            {
                var open = NextNonSpace(source, NextNonSpace(source, apply + 1) + 1);
                if (!source[NextNonSpace(source, apply + 1)].Is("APPLY") || !source[open].IsSymbol("("))
                    throw new NotSupportedException("SQL Server stand-in: only CROSS APPLY (subquery) alias is translated.");
                var close = MatchParen(source, open);
                var next = FindTop(source, close + 1, k => k.Is("CROSS"));
                var applyAlias = Identifier(source[(close + 1)..next]);
                var query = source[(open + 1)..close];
                var queryFrom = FindTop(query, 0, k => k.Is("FROM"));
                foreach (var item in SplitTop(query[(NextNonSpace(query, 0) + 1)..queryFrom], ","))
                {
                    var asIndex = FindTop(item, 0, k => k.Is("AS"));
                    applied[(applyAlias, Identifier(item[(asIndex + 1)..]))] = $"(SELECT {Emit(item[..asIndex])} {Emit(query[queryFrom..])})";
                }
                apply = next;
            }
        }
        var assignments = Assignments(Replace(t[(set + 1)..Math.Min(from, where)], applied), table, model);
        var sql = $"UPDATE {target} SET {assignments}";
        return where < t.Count ? $"{sql} WHERE {Emit(Replace(t[(where + 1)..], applied))}" : sql;
    }

    /// <summary>DELETE TOP (n) FROM T WHERE ... -> DELETE FROM T WHERE rowid IN (SELECT rowid FROM T WHERE ... LIMIT n).</summary>
    private static string Delete(List<Token> t, int delete)
    {
        var top = NextNonSpace(t, delete + 1);
        if (top >= t.Count || !t[top].Is("TOP")) return Emit(t);
        var (limit, after) = TopCount(t, top);
        var from = NextNonSpace(t, after);
        if (t[from].Is("FROM")) from = NextNonSpace(t, from + 1);
        var table = t[from].Text;
        return $"DELETE FROM {table} WHERE rowid IN (SELECT rowid FROM {table} {Emit(t[(from + 1)..])} LIMIT {limit})";
    }

    /// <summary>
    /// MERGE target AS t USING (source) AS s ON cond WHEN MATCHED THEN UPDATE SET ... WHEN NOT MATCHED THEN INSERT (...)
    /// VALUES (...) OUTPUT inserted.x -> UPDATE the matched rows, INSERT the unmatched ones, then SELECT the output
    /// from the rows that now match (the updated and the inserted ones).
    /// </summary>
    private static List<TSqlStep> Merge(List<Token> t, int merge, StandInModelInfo model)
    {
        var i = NextNonSpace(t, merge + 1);
        if (t[i].Is("INTO")) i = NextNonSpace(t, i + 1);
        var usingAt = FindTop(t, i, k => k.Is("USING"));
        var (target, alias) = NameAndAlias(t[i..usingAt]);
        alias ??= target;
        var on = FindTop(t, usingAt, k => k.Is("ON"));
        var sourceTokens = t[(usingAt + 1)..on];
        var sourceStart = NextNonSpace(sourceTokens, 0);
        var sourceEnd = sourceTokens[sourceStart].IsSymbol("(") ? MatchParen(sourceTokens, sourceStart) + 1 : sourceStart + 1;
        var source = Emit(sourceTokens[..sourceEnd]);
        var sourceAlias = Identifier(sourceTokens[sourceEnd..]);
        var when = FindTop(t, on, k => k.Is("WHEN") || k.Is("OUTPUT"));
        var condition = Emit(t[(on + 1)..when]);
        var joined = $"{target} AS {alias} JOIN {source} AS {sourceAlias} ON {condition}";
        var steps = new List<TSqlStep>();
        var inserts = new List<TSqlStep>();
        string? output = null;
        while (when < t.Count)
        {
            var end = FindTop(t, when + 1, k => k.Is("WHEN") || k.Is("OUTPUT"));
            var clause = t[when..end];
            if (t[when].Is("OUTPUT"))
            {
                var columns = clause[1..];
                if (columns.Any(k => k.Is("deleted") || k.Is("INTO") || k.Text.StartsWith('$')))
                    throw new NotSupportedException("SQL Server stand-in: MERGE OUTPUT is translated for inserted.* columns only.");
                // The output is read after every other step, from all target rows that now match
                // the source. A matched row that an AND predicate left unchanged is therefore
                // listed too, while SQL Server's OUTPUT lists only the rows the MERGE changed.
                output = $"SELECT {Emit(columns.Select(k => k.Is("inserted") ? new Token(TokenKind.Word, alias) : k))} FROM {joined}";
            }
            else
            {
                var then = FindTop(clause, 0, k => k.Is("THEN"));
                var head = clause[..then];
                var and = FindTop(head, 0, k => k.Is("AND"));
                var predicate = and < head.Count ? " AND " + Emit(head[(and + 1)..]) : "";
                var action = clause[(then + 1)..];
                var verb = NextNonSpace(action, 0);
                if (head.Any(k => k.Is("SOURCE")))
                    throw new NotSupportedException("SQL Server stand-in: MERGE WHEN NOT MATCHED BY SOURCE is not translated.");
                if (head.Any(k => k.Is("NOT")))
                {
                    var values = FindTop(action, verb + 1, k => k.Is("VALUES"));
                    var list = NextNonSpace(action, values + 1);
                    inserts.Add(new($"INSERT INTO {target} {Emit(action[(verb + 1)..values])} SELECT {Emit(action[(list + 1)..MatchParen(action, list)])} "
                        + $"FROM {source} AS {sourceAlias} WHERE NOT EXISTS (SELECT 1 FROM {target} AS {alias} WHERE {condition}){predicate}", false));
                }
                else if (action[verb].Is("DELETE"))
                    steps.Add(new($"DELETE FROM {target} WHERE rowid IN (SELECT {alias}.rowid FROM {joined}{predicate})", false));
                else
                    steps.Add(new($"UPDATE {target} AS {alias} SET {Assignments(action[(FindTop(action, verb, k => k.Is("SET")) + 1)..], target, model)} "
                        + $"FROM {source} AS {sourceAlias} WHERE {condition}{predicate}", false));
            }
            when = end;
        }
        steps.AddRange(inserts);
        if (output != null) steps.Add(new(output, true));
        return steps;
    }

    /// <summary>col = expr, ... with the column unqualified (SQLite's SET takes bare names) and decimals rounded to their scale.</summary>
    private static string Assignments(List<Token> t, string table, StandInModelInfo model)
        => string.Join(", ", SplitTop(t, ",").Select(assignment =>
        {
            var equals = FindTop(assignment, 0, k => k.IsSymbol("="));
            var column = Identifier(assignment[..equals]);
            var value = Emit(assignment[(equals + 1)..]);
            var scale = model.DecimalScale(table.Trim('"'), column);
            return $"\"{column}\" = " + (scale is int s ? $"ROUND({value}, {s})" : value);
        }));

    private static (string Name, string? Alias) NameAndAlias(List<Token> t)
    {
        var words = t.Where(k => k.Kind != TokenKind.Space && !k.Is("AS")).ToList();
        return (words[0].Text, words.Count > 1 ? words[^1].Identifier : null);
    }

    /// <summary>The last identifier of a (possibly qualified) name.</summary>
    private static string Identifier(List<Token> t) => t.Last(k => k.IsIdentifier).Identifier;

    private static List<Token> Replace(List<Token> t, Dictionary<(string, string), string> applied)
    {
        if (applied.Count == 0) return t;
        var o = new List<Token>(t.Count);
        for (var i = 0; i < t.Count; i++)
        {
            if (t[i].IsIdentifier && i + 2 < t.Count && t[i + 1].IsSymbol(".") && t[i + 2].IsIdentifier
                && applied.TryGetValue((t[i].Identifier, t[i + 2].Identifier), out var subquery))
            {
                o.Add(Token.Raw(subquery));
                i += 2;
            }
            else o.Add(t[i]);
        }
        return o;
    }

    private static readonly IEqualityComparer<(string, string)> TupleComparer = new IgnoreCaseTuple();

    private sealed class IgnoreCaseTuple : IEqualityComparer<(string, string)>
    {
        public bool Equals((string, string) x, (string, string) y)
            => StringComparer.OrdinalIgnoreCase.Equals(x.Item1, y.Item1) && StringComparer.OrdinalIgnoreCase.Equals(x.Item2, y.Item2);

        public int GetHashCode((string, string) obj)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2));
    }
}
