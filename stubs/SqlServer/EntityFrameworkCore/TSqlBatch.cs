// SQL Server stand-in (over SQLite): runs a T-SQL batch on SQLite. The batch is split into statements, IF / ELSE
// and BEGIN ... END blocks; each statement is translated (TSqlTranslator) and run on the command's connection and
// transaction, IF conditions are evaluated with @@ROWCOUNT standing for the rows of the statement before, and
// the caller gets what SQL Server gives: the sum of rows changed (-1 if none was changed), or the rows of the
// batch's last statement.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn.EntityFrameworkCore;

internal sealed class TSqlBatch
{
    private abstract record Node;
    private sealed record Block(List<Node> Nodes) : Node;
    private sealed record If(List<Token> Condition, Node Then, Node? Else) : Node;
    private sealed record Statement(List<Token> Tokens) : Node;

    private static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "BEGIN", "SET", "DECLARE", "EXEC", "EXECUTE", "IF", "RETURN", "WITH"
    };

    private readonly DbCommand _command;
    private readonly StandInModelInfo _model;
    private readonly HashSet<string> _decimalParameters;
    private int _rowCount;
    private int _affected = -1;

    private TSqlBatch(DbCommand command, StandInModelInfo model)
    {
        _command = command;
        _model = model;
        _decimalParameters = command.Parameters.Cast<DbParameter>().Where(p => p.Value is decimal)
            .Select(p => p.ParameterName.TrimStart('@')).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Translates the command's T-SQL. A batch of one statement becomes the command's SQLite text and runs as the
    /// caller asked; otherwise the batch runs here and, for a reader, its last statement becomes the command's text.
    /// Returns the rows affected when the batch ran here as a non-query.
    /// </summary>
    public static int? Run(DbCommand command, StandInModelInfo model, bool returnsRows)
    {
        var batch = new TSqlBatch(command, model);
        var tokens = TSqlTranslator.Lex(command.CommandText);
        var nodes = new List<Node>();
        for (var i = 0; (i = Skip(tokens, i)) < tokens.Count;) nodes.Add(Parse(tokens, ref i));
        if (nodes.Count == 0) return null;
        if (nodes is [Statement only] && batch.Steps(only) is [var step])
        {
            command.CommandText = step.Sql;
            return null;
        }
        if (!returnsRows)
        {
            nodes.ForEach(batch.Execute);
            return batch._affected;
        }
        if (nodes[^1] is not Statement last)
            throw new NotSupportedException("SQL Server stand-in: a T-SQL batch read as rows must end with a statement.");
        nodes[..^1].ForEach(batch.Execute);
        var steps = batch.Steps(last);
        foreach (var change in steps[..^1]) batch.Execute(change.Sql);
        command.CommandText = steps[^1].Sql;
        return null;
    }

    private List<TSqlStep> Steps(Statement statement)
        => TSqlTranslator.Statement(TSqlTranslator.Generic(statement.Tokens, _model, _decimalParameters, _rowCount), _model);

    private void Execute(Node node)
    {
        switch (node)
        {
            case Block block:
                block.Nodes.ForEach(Execute);
                break;
            case If condition:
                var sql = $"SELECT CASE WHEN {TSqlTranslator.Emit(TSqlTranslator.Generic(condition.Condition, _model, _decimalParameters, _rowCount))} THEN 1 ELSE 0 END";
                using (var command = Command(sql))
                    if (Convert.ToInt64(command.ExecuteScalar()) == 1) Execute(condition.Then);
                    else if (condition.Else != null) Execute(condition.Else);
                break;
            case Statement statement:
                var steps = Steps(statement);
                var rows = 0;
                foreach (var step in steps)
                    if (!step.ReturnsRows) rows += Execute(step.Sql);
                    else if (steps.Count == 1) rows = CountRows(step.Sql);
                _rowCount = rows;
                break;
        }
    }

    private int Execute(string sql)
    {
        using var command = Command(sql);
        var changed = command.ExecuteNonQuery();
        _affected = Math.Max(_affected, 0) + changed;
        return changed;
    }

    private int CountRows(string sql)
    {
        using var command = Command(sql);
        using var reader = command.ExecuteReader();
        var rows = 0;
        while (reader.Read()) rows++;
        return rows;
    }

    private DbCommand Command(string sql)
    {
        var command = _command.Connection!.CreateCommand();
        command.Transaction = _command.Transaction;
        command.CommandTimeout = _command.CommandTimeout;
        command.CommandText = sql;
        foreach (SqliteParameter parameter in _command.Parameters)
            command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value) { SqliteType = parameter.SqliteType });
        return command;
    }

    private static int Skip(List<Token> t, int i)
    {
        while (i < t.Count && (t[i].Kind == TokenKind.Space || t[i].IsSymbol(";"))) i++;
        return i;
    }

    private static Node Parse(List<Token> t, ref int i)
    {
        i = Skip(t, i);
        if (t[i].Is("BEGIN") && !(TSqlTranslator.NextNonSpace(t, i + 1) is var n && n < t.Count && (t[n].Is("TRAN") || t[n].Is("TRANSACTION"))))
        {
            var nodes = new List<Node>();
            for (i++; (i = Skip(t, i)) < t.Count && !t[i].Is("END");) nodes.Add(Parse(t, ref i));
            i++;
            return new Block(nodes);
        }
        if (t[i].Is("IF"))
        {
            var start = ++i;
            i = End(t, i, k => k.Kind == TokenKind.Word && StatementStarts.Contains(k.Text));
            var condition = t[start..i];
            var then = Parse(t, ref i);
            var next = Skip(t, i);
            if (next >= t.Count || !t[next].Is("ELSE")) return new If(condition, then, null);
            i = next + 1;
            return new If(condition, then, Parse(t, ref i));
        }
        var from = i;
        i = End(t, i + 1, k => k.IsSymbol(";") || k.Is("END") || k.Is("ELSE") || k.Is("IF") || k.Is("BEGIN"));
        return new Statement(t[from..i]);
    }

    /// <summary>The first token at depth 0, outside CASE ... END, that <paramref name="stop"/> accepts.</summary>
    private static int End(List<Token> t, int i, Func<Token, bool> stop)
    {
        for (int depth = 0, cases = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsSymbol("(")) depth++;
            else if (k.IsSymbol(")")) depth--;
            else if (depth > 0) continue;
            else if (k.Is("CASE")) cases++;
            else if (cases > 0 && k.Is("END")) cases--;
            else if (cases == 0 && stop(k)) break;
        }
        return i;
    }
}
