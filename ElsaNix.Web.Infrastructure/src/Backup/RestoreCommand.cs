using MediatR;

namespace ElsaNix.Web.Infrastructure.Backup;

/// <summary>Puts an export's rows back into the current database (RestoreCommandHandler).</summary>
public sealed record RestoreCommand(BackupExportDto Export) : IRequest<RestoredVersion>;
