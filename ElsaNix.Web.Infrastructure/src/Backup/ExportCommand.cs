using MediatR;

namespace ElsaNix.Web.Infrastructure.Backup;

/// <summary>Exports the current database's rows (ExportCommandHandler).</summary>
public sealed record ExportCommand : IRequest<BackupExportDto>;
