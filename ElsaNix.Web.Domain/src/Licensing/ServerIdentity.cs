using System.Security.Cryptography;
using System.Text;
using ElsaNix.Web.Domain.Tenancy;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// The id a licence is issued to: 16 characters (ABCD-EFGH-JKMN-PQRS) hashed from the machine's own
/// id and, on a cloud host, the shop, so each shop needs its own licence. Typed ids compare in any
/// case, with or without separators.
/// </summary>
public sealed class ServerIdentity : IServerIdentity
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private static readonly Lazy<string> Machine = new(ReadMachineId);

    private readonly ITenantAccessor _tenants;

    public ServerIdentity(ITenantAccessor tenants) => _tenants = tenants;

    public string ServerId
    {
        get
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Machine.Value + "/" + (_tenants.IsCloud ? _tenants.CurrentId : "")));
            // 256 is a multiple of 32, so each byte picks a character evenly.
            var id = hash.Take(16).Select(b => Alphabet[b % 32]).ToArray();
            return string.Join('-', id.Chunk(4).Select(g => new string(g)));
        }
    }

    /// <summary>Letters and digits only, in capitals.</summary>
    public static string Normalize(string? id) =>
        new((id ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>An empty id matches nothing.</summary>
    public static bool SameId(string? a, string? b) => Normalize(a) is { Length: > 0 } n && n == Normalize(b);

    private static string ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                ?? Environment.MachineName;
        }

        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
            {
                return id;
            }
        }

        return Environment.MachineName;
    }
}
