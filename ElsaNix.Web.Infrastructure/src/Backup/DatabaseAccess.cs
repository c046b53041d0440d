namespace ElsaNix.Web.Infrastructure.Backup;

/// <summary>Who owns the database, and who holds which roles.</summary>
public sealed record DatabaseAccess(string? OwnerLogin, IReadOnlyList<DatabaseAccess.Member> Members)
{
    /// <summary>
    /// One database user: Login may be null, and Roles may list several roles or none.
    /// </summary>
    public sealed record Member(string User, string? Login, IReadOnlyList<string> Roles);
}
