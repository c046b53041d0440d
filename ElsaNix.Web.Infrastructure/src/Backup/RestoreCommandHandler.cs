/*
 * Handles a restore request by giving the backup service the exported data, the EF Core context's
 * own connection and the name of the newest migration defined for the context, then returns the
 * service's result.
 */
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Infrastructure.Backup;
using ElsaNix.Web.Infrastructure.DbContexts;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Backup;

public class RestoreCommandHandler(
    ApplicationDbContext dbContext,
    DatabaseBackupService backupService)
    : IRequestHandler<RestoreCommand, RestoredVersion>
{
    public async Task<RestoredVersion> Handle(
        RestoreCommand cmd,
        CancellationToken ct)
    {
        // This is the context's connection itself, so the restore runs on the same connection EF
        // Core uses.
        var shareConnection = dbContext.Database.GetDbConnection();
        if (shareConnection.State != System.Data.ConnectionState.Open)
        {
            await shareConnection.OpenAsync(ct);
        }
        try{
            return await backupService.TryRestore(
            cmd.Export,
            shareConnection,
            dbContext.Database.GetMigrations().Last(),
            ct);
        }
        finally{
             await shareConnection.CloseAsync();
        }
    }
}
