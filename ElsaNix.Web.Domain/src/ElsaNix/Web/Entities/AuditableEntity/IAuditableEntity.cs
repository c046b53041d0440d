namespace ElsaNix.Web.Entities.AuditableEntity;

/// <summary>
/// Marks an entity whose rows carry the audit shadow properties (see AppShadowProperties); it
/// declares no members of its own.
/// </summary>
public interface IAuditableEntity
{
}
