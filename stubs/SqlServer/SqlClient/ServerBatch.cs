// SQL Server stand-in (over SQLite): runs a T-SQL batch of SqlCommand. The batch is split into statements, with
// IF <condition> <statement>, BEGIN ... END, DECLARE @v type = <expression>, SELECT @v += <expression> FROM ... and
// EXEC (@v) carried out here; the server statements (ServerStatements.cs) act on the stand-in folder; any other
// statement runs on SQLite with T-SQL's names and ISNULL mapped, schemas dropped (SQLite has one namespace) and
// DELETE TOP (n) rewritten. Expressions and queries run on SQLite too, with the server functions and the sys views
// of ServerCatalog. Parameters and declared variables stay parameters.
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using SqlServerStandIn.EntityFrameworkCore;
using static SqlServerStandIn.EntityFrameworkCore.TSqlTranslator;

namespace SqlServerStandIn.SqlClient;

internal sealed partial class ServerBatch
{
    /// <summary>The words a statement starts with, which end the condition of an IF.</summary>
    private static readonly HashSet<string> StatementWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "BEGIN", "IF", "DECLARE", "EXEC", "EXECUTE", "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "BACKUP", "RESTORE"
    };

    /// <summary>The words after which a Schema.Table name stands; the schema is dropped there.</summary>
    private static readonly HashSet<string> TableWords = new(StringComparer.OrdinalIgnoreCase) { "FROM", "INTO", "UPDATE", "JOIN", "TABLE", "EXISTS" };

    private readonly SqlConnection _connection;
    private readonly SqliteTransaction? _transaction;
    private readonly int _timeout;
    private readonly Dictionary<string, object> _variables = new(StringComparer.OrdinalIgnoreCase);

    private ServerBatch(SqlConnection connection, SqliteTransaction? transaction, int timeout)
    {
        _connection = connection;
        _transaction = transaction;
        _timeout = timeout;
    }

    public List<SqlDataReader.ResultSet> Results { get; } = [];

    /// <summary>Rows changed by the batch's INSERT, UPDATE and DELETE statements; -1 when it has none, as on SQL Server.</summary>
    public int Rows { get; private set; } = -1;

    private string Database => _connection.Database;

    private string Login => _connection.Login;

    public static ServerBatch Run(SqlConnection connection, string sql, SqlParameterCollection parameters, SqliteTransaction? transaction, int timeout)
    {
        var batch = new ServerBatch(connection, transaction, timeout);
        foreach (SqlParameter parameter in parameters)
            batch._variables[parameter.ParameterName.StartsWith('@') ? parameter.ParameterName : "@" + parameter.ParameterName] = parameter.Value ?? DBNull.Value;
        batch.Block(Lex(sql));
        return batch;
    }

    private void Block(List<Token> t)
    {
        for (var i = NextNonSpace(t, 0); i < t.Count; i = NextNonSpace(t, i))
            i = t[i].IsSymbol(";") ? i + 1 : Statement(t, i);
    }

    /// <summary>Runs the statement that starts at <paramref name="i"/> and returns the index after it.</summary>
    private int Statement(List<Token> t, int i)
    {
        if (t[i].Is("BEGIN"))
        {
            var end = EndOf(t, i);
            Block(t[(i + 1)..end]);
            return end + 1;
        }
        if (t[i].Is("IF"))
        {
            var body = FindTop(t, i + 1, k => k.Kind == TokenKind.Word && StatementWords.Contains(k.Text));
            List<Token> condition = [Token.Raw("CASE WHEN "), .. t[(i + 1)..body], Token.Raw(" THEN 1 ELSE 0 END")];
            return Convert.ToInt64(Evaluate(condition, text: false), CultureInfo.InvariantCulture) == 1 ? Statement(t, body) : Skip(t, body);
        }
        var stop = Skip(t, i);
        Simple(t[i..stop]);
        return stop;
    }

    /// <summary>The end of the statement at <paramref name="i"/>: after its END for a BEGIN, else its ; or the END of the block around it.</summary>
    private static int Skip(List<Token> t, int i)
    {
        if (t[i].Is("BEGIN")) return EndOf(t, i) + 1;
        for (int depth = 0, cases = 0; i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) depth++;
            else if (t[i].IsSymbol(")")) depth--;
            else if (t[i].Is("CASE")) cases++;
            else if (t[i].Is("END") && cases-- == 0) return i;
            else if (depth == 0 && t[i].IsSymbol(";")) return i;
        }
        return t.Count;
    }

    private static int EndOf(List<Token> t, int begin)
    {
        for (int i = begin + 1, depth = 1; i < t.Count; i++)
            if (t[i].Is("BEGIN") || t[i].Is("CASE")) depth++;
            else if (t[i].Is("END") && --depth == 0) return i;
        throw SqlException.Create((102, "Incorrect syntax near 'BEGIN': END expected."));
    }

    private void Simple(List<Token> s)
    {
        var w = s.Where(k => k.Kind != TokenKind.Space).ToList();
        if (w.Count > 2 && w[0].Is("DECLARE"))
        {
            var assign = FindTop(s, 0, k => k.IsSymbol("="));
            _variables[w[1].Text] = assign < s.Count ? Evaluate(s[(assign + 1)..], IsText(w[2])) : DBNull.Value;
        }
        else if (w.Count > 1 && (w[0].Is("EXEC") || w[0].Is("EXECUTE")) && w[1].IsSymbol("("))
        {
            var open = s.FindIndex(k => k.IsSymbol("("));
            var child = new ServerBatch(_connection, _transaction, _timeout);
            child.Block(Lex(Convert.ToString(Evaluate(s[(open + 1)..MatchParen(s, open)], text: true), CultureInfo.InvariantCulture) ?? ""));
            Results.AddRange(child.Results);
            Count(child.Rows);
        }
        else if (w.Count > 3 && w[0].Is("SELECT") && w[1].Kind == TokenKind.Parameter && (w[2].IsSymbol("=") || w[2].IsSymbol("+") && w[3].IsSymbol("=")))
            SelectInto(s, w[1].Text, append: w[2].IsSymbol("+"));
        else if (!Server(w))
            Run(s);
    }

    /// <summary>SELECT @v = expression FROM ... (the last row's value) or SELECT @v += expression FROM ... (every row's, joined).</summary>
    private void SelectInto(List<Token> s, string variable, bool append)
    {
        var assign = s.FindIndex(k => k.IsSymbol("="));
        var from = FindTop(s, assign, k => k.Is("FROM"));
        var sql = "SELECT " + Translate(s[(assign + 1)..from], text: true) + " " + Translate(s[from..], text: false);
        var value = append ? _variables.GetValueOrDefault(variable) : null;
        foreach (var row in Query(sql, s).Rows)
            value = !append ? row[0] : value is DBNull || row[0] is DBNull ? DBNull.Value : Convert.ToString(value, CultureInfo.InvariantCulture) + row[0];
        if (value is not null) _variables[variable] = value;
    }

    /// <summary>A statement SQLite runs: a query adds a result set, a change adds its rows.</summary>
    private void Run(List<Token> s)
    {
        var w = s.Where(k => k.Kind != TokenKind.Space).ToList();
        if (w[0].Is("SELECT") || w[0].Is("WITH"))
        {
            Results.Add(Query(Translate(s, text: false), s));
            return;
        }
        if (w[0].Is("DELETE") && w.Count > 1 && w[1].Is("TOP")) s = DeleteTop(s);
        using var command = Command(Translate(s, text: false), s);
        var rows = Guard(command.ExecuteNonQuery);
        if (w[0].Is("INSERT") || w[0].Is("UPDATE") || w[0].Is("DELETE")) Count(rows);
    }

    private void Count(int rows)
    {
        if (rows >= 0) Rows = Math.Max(Rows, 0) + rows;
    }

    /// <summary>DELETE TOP (n) FROM t [WHERE ...] -> DELETE FROM t WHERE rowid IN (SELECT rowid FROM t [WHERE ...] LIMIT n).</summary>
    private static List<Token> DeleteTop(List<Token> s)
    {
        var top = s.FindIndex(k => k.Is("TOP"));
        var open = NextNonSpace(s, top + 1);
        var close = MatchParen(s, open);
        var from = FindTop(s, close + 1, k => k.Is("FROM"));
        var where = FindTop(s, from, k => k.Is("WHERE"));
        var table = s[from..where];
        return [Token.Raw("DELETE "), .. table, Token.Raw(" WHERE rowid IN (SELECT rowid "), .. table, Token.Raw(" "), .. s[where..],
            Token.Raw(" LIMIT "), .. s[(open + 1)..close], Token.Raw(")")];
    }

    /// <summary>
    /// The statement in SQLite's terms. In a text expression (<paramref name="text"/>) + joins strings. The tokens
    /// already carry N'..' as '..' and [x] as "x".
    /// </summary>
    private static string Translate(List<Token> t, bool text)
    {
        var sql = new System.Text.StringBuilder();
        for (var i = 0; i < t.Count; i++)
        {
            var k = t[i];
            var previous = i;
            while (--previous >= 0 && t[previous].Kind == TokenKind.Space) { }
            if (k.IsIdentifier && !k.Is("sys") && i + 2 < t.Count && t[i + 1].IsSymbol(".") && t[i + 2].IsIdentifier
                && previous >= 0 && t[previous].Kind == TokenKind.Word && TableWords.Contains(t[previous].Text))
            {
                i++;
                continue;
            }
            sql.Append(k.Is("ISNULL") ? "IFNULL" : text && k.IsSymbol("+") ? "||" : k.Text);
        }
        return sql.ToString();
    }

    private static bool IsText(Token type) => type.Text.ToLowerInvariant() is "nvarchar" or "varchar" or "nchar" or "char" or "sysname";

    private object Evaluate(List<Token> expression, bool text)
    {
        using var command = Command("SELECT " + Translate(expression, text), expression);
        return Guard(command.ExecuteScalar) ?? DBNull.Value;
    }

    /// <summary>Runs a query; a column whose select item is CAST(... AS int) or CAST(... AS bit) gets that CLR type.</summary>
    private SqlDataReader.ResultSet Query(string sql, List<Token> statement)
    {
        var select = FindTop(statement, 0, k => k.Is("SELECT"));
        var items = select < statement.Count
            ? SplitTop(statement[(select + 1)..FindTop(statement, select + 1, k => k.Is("FROM"))], ",")
                .Select(item => item.Where(k => k.Kind != TokenKind.Space).ToList())
                .Select(w => w.Count > 4 && w[0].Is("CAST") && w[^1].IsSymbol(")") && w[^3].Is("AS") ? w[^2].Text.ToLowerInvariant() : null).ToList()
            : [];
        using var command = Command(sql, statement);
        return Guard(() =>
        {
            using var reader = command.ExecuteReader();
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                for (var c = 0; c < row.Length; c++)
                    if (row[c] is long n && c < items.Count)
                        row[c] = items[c] switch { "int" => (int)n, "bit" => n != 0, _ => n };
                rows.Add(row);
            }
            return new SqlDataReader.ResultSet(names, rows);
        });
    }

    private SqliteCommand Command(string sql, List<Token> statement)
    {
        if (statement.Select((k, i) => k.Is("sys") && i + 1 < statement.Count && statement[i + 1].IsSymbol(".")).Any(b => b))
            ServerCatalog.RefreshSys(_connection);
        var command = _connection.Sqlite.CreateCommand();
        command.CommandText = sql;
        command.Transaction = _transaction;
        command.CommandTimeout = _timeout;
        foreach (var (name, value) in _variables) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static T Guard<T>(Func<T> run)
    {
        try
        {
            return run();
        }
        catch (SqliteException e)
        {
            throw SqlException.From(e);
        }
    }
}
