/*
 * Reason strings for audit entries. Each value is spelled exactly like its member name, so nameof
 * on a member yields the same text.
 */
namespace ElsaNix.Web.Domain.Entities.Audit;

public static class AuditReasons
{
    public const string UnknownUser = "UnknownUser";
    public const string WrongPassword = "WrongPassword";
    public const string Locked = "Locked";
    public const string Inactive = "Inactive";
    public const string TokenReuse = "TokenReuse";
    public const string ServerCommand = "ServerCommand";
}
