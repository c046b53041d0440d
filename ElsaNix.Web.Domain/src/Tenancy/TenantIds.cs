using System.Text.RegularExpressions;

namespace ElsaNix.Web.Domain.Tenancy;

/// <summary>
/// Tenant ids and the hosts that name them. Each tenant is its own database and its
/// own owner. Subdomain routing is off by default, in which case every request
/// resolves to the blank tenant and the host is ignored.
/// </summary>
public static partial class TenantIds
{
    /// Shape comes from the DNS label they ride in: a-z, 0-9 and interior hyphens.
    [GeneratedRegex("^[a-z][a-z0-9-]*[a-z0-9]$")]
    private static partial Regex IdPattern();

    /// Labels the installation answers on itself, that no tenant may take —
    /// otherwise a signup could claim www or mail and shadow real hosts.
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "www", "api", "app", "admin", "panel", "mail", "smtp", "ftp",
        "cdn", "static", "test", "demo", "localhost", "license",
        "signup", "buy", "pay", "help", "support", "site",
        "status", "shop", "elsanix", "account"
    };

    public static bool IsValid(string id) =>
        id is not null && id.Length is >= 2 and <= 30 && IdPattern().IsMatch(id) && !Reserved.Contains(id);

    /// <summary>
    /// The tenant id a host names under the configured base domain, or null when the
    /// host is not one. A host one label under the base domain yields that label; the
    /// base domain itself, and anything under another domain, does not.
    /// </summary>
    public static string FromHost(string host, string baseDomain)
    {
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(baseDomain))
            return null;

        var suffix = "." + baseDomain.Trim().Trim('.');
        var name = host.Trim().TrimEnd('.');
        if (name.Length <= suffix.Length ||
            !name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            return null;

        var id = name[..^suffix.Length].ToLowerInvariant();
        return IsValid(id) ? id : null;
    }
}
