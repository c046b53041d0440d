// SQL Server stand-in (over SQLite): runs the T-SQL that the product sends through EF (ExecuteSql*, SqlQuery,
// FromSql, also when EF composes FromSql into a query) on SQLite, translated by TSqlBatch / TSqlTranslator, and
// gives EF's own UPDATEs of rowversion rows a new version.
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SqlServerStandIn.EntityFrameworkCore;

public sealed class TSqlCommandInterceptor : DbCommandInterceptor
{
    public static readonly TSqlCommandInterceptor Instance = new();

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData,
        InterceptionResult<DbDataReader> result)
    {
        Translate(command, eventData, returnsRows: true);
        return result;
    }

    /// <summary>
    /// The async overrides do their work synchronously and never look at the cancellation token.
    /// Which LINQ queries carry T-SQL is judged from the tokens alone: any bracketed name, WITH,
    /// ISNULL, TOP or a model schema name sends the whole command through TSqlBatch.
    /// </summary>
    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData,
        InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(ReaderExecuting(command, eventData, result));

    public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData,
        InterceptionResult<object> result)
    {
        Translate(command, eventData, returnsRows: true);
        return result;
    }

    public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData,
        InterceptionResult<object> result, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(ScalarExecuting(command, eventData, result));

    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData,
        InterceptionResult<int> result)
        => Translate(command, eventData, returnsRows: false) is int affected ? InterceptionResult<int>.SuppressWithResult(affected) : result;

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(NonQueryExecuting(command, eventData, result));

    private static int? Translate(DbCommand command, CommandEventData eventData, bool returnsRows)
    {
        var model = StandInModelInfo.For(eventData.Context?.Model);
        switch (eventData.CommandSource)
        {
            case CommandSource.SaveChanges:
                command.CommandText = model.RenewRowVersions(command.CommandText);
                return null;
            case CommandSource.ExecuteSqlRaw or CommandSource.FromSqlQuery:
                return TSqlBatch.Run(command, model, returnsRows);
            case CommandSource.LinqQuery:
                // A query composed over FromSql carries the product's T-SQL inside EF's own SQLite text.
                var tokens = TSqlTranslator.Lex(command.CommandText);
                if (tokens.Any(t => t.Bracketed || t.Is("WITH") || t.Is("ISNULL") || t.Is("TOP") || model.Schemas.Contains(t.Text)))
                    return TSqlBatch.Run(command, model, returnsRows);
                return null;
            default:
                return null;
        }
    }
}
