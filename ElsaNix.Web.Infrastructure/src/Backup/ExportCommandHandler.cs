/*
 * Runs the backup service's export over the EF Core context's own database connection. The
 * connection is opened first if needed and closed afterwards.
 */
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Infrastructure.DbContexts;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
namespace ElsaNix.Web.Infrastructure.Backup{
public class ExportCommandHandler(ApplicationDbContext dbContext, DatabaseBackupService databaseBackupService)
: IRequestHandler<ExportCommand, BackupExportDto>
{
public async Task<BackupExportDto> Handle(ExportCommand request, CancellationToken cancellationToken)
{
var connection = dbContext.Database.GetDbConnection();
if(connection.State != System.Data.ConnectionState.Open)
{
await connection.OpenAsync(cancellationToken);
}
try{
return await databaseBackupService.Export(connection, cancellationToken);
}finally{
// Sits in finally, so the connection is closed whether the export returns or throws.
await connection.CloseAsync();
}
}
}
}
