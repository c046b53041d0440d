using System.Security.Claims;
using ElsaNix.Web.Entities.AuditableEntity;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ElsaNix.Web.Infrastructure.Persistence;

/// <summary>
/// Stamps who created and who last changed an <see cref="IAuditableEntity"/> row, from where and
/// when, into shadow columns (Created*/Modified*) that the entity classes do not declare. Runs after
/// SoftDeleteInterceptor, so a soft delete is stamped as a modification.
/// </summary>
public class AuditableEntityInterceptor : SaveChangesInterceptor
{
    private const string Created = "Created";
    private const string Modified = "Modified";

    private readonly IHttpContextAccessor httpContextAccessor;

    public AuditableEntityInterceptor(IHttpContextAccessor httpContextAccessor)
    {
        this.httpContextAccessor = httpContextAccessor;
    }

    /// <summary>Declares the shadow columns on one auditable entity type.</summary>
    public static void AddShadowProperties(EntityTypeBuilder entity)
    {
        foreach (var prefix in new[] { Created, Modified })
        {
            entity.Property<int?>(prefix + "ByUserId");
            entity.Property<string?>(prefix + "ByIp").HasMaxLength(64);
            entity.Property<string?>(prefix + "ByUserAgent").HasMaxLength(500);
            entity.Property<DateTime?>(prefix + "DateTime");
        }
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void Stamp(DbContext? context)
    {
        if (context is null) return;

        AppShadowProperties current = Current();
        foreach (var entry in context.ChangeTracker.Entries<IAuditableEntity>().ToList())
        {
            string? prefix = entry.State switch
            {
                EntityState.Added => Created,
                EntityState.Modified => Modified,
                _ => null,
            };
            if (prefix is null) continue;

            entry.Property(prefix + "ByUserId").CurrentValue = current.UserId;
            entry.Property(prefix + "ByIp").CurrentValue = current.UserIp;
            entry.Property(prefix + "ByUserAgent").CurrentValue = current.UserAgent;
            entry.Property(prefix + "DateTime").CurrentValue = current.Now;
        }
    }

    /// <summary>
    /// The request's user, address and browser; all null outside a request (background jobs,
    /// command lines).
    /// </summary>
    private AppShadowProperties Current()
    {
        HttpContext? http = httpContextAccessor.HttpContext;
        string? userAgent = http?.Request.Headers.UserAgent.ToString();
        return new AppShadowProperties
        {
            UserId = int.TryParse(http?.User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null,
            UserIp = http?.Connection.RemoteIpAddress?.ToString(),
            UserAgent = string.IsNullOrEmpty(userAgent) ? null : userAgent[..Math.Min(userAgent.Length, 500)],
            Now = DateTime.UtcNow,
        };
    }
}
