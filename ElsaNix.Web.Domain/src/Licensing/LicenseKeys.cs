using System.Reflection;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>The public keys licences are verified against.</summary>
public static class LicenseKeys
{
    /// <summary>The public key (32 bytes, standard base64) of development builds.</summary>
    public const string DevelopmentPublicKey = "6q6utag+Gl6f5/61/7uC3iViBnaB1x83ADIi5zgXH3s=";

    /// <summary>
    /// Each key is read from its embedded resource once, on first use. A missing resource gives
    /// null, not an error.
    /// </summary>
    private static readonly Lazy<byte[]?> ProductionKey =
        new(() => LoadResource("ElsaNix.Licensing.ProductionPublicKey"));

    private static readonly Lazy<byte[]?> OnlineKey =
        new(() => LoadResource("ElsaNix.Licensing.OnlinePublicKey"));

    /// <summary>The production key embedded in this assembly, or <c>null</c> while none is
    /// embedded.</summary>
    public static byte[]? Production => ProductionKey.Value;

    /// <summary>The key for licences issued online, or <c>null</c> while none is embedded.</summary>
    public static byte[]? Online => OnlineKey.Value;

    /// <summary>Whether the development key may be trusted. Always false in this build.</summary>
    public static bool DevelopmentKeyAllowed
    {
        get
        {
            return false;
        }
    }

    /// <summary>The keys to accept licences signed with.</summary>
    public static IReadOnlyCollection<byte[]> Trusted(bool developmentHost)
    {
        // Production and online keys are trusted whenever embedded. An empty list makes every
        // licence fail with NoTrustedKey.
        var keys = new List<byte[]>();
        if (Production is not null)
        {
            keys.Add(Production);
        }

        if (Online is not null)
        {
            keys.Add(Online);
        }

        // The development key needs both a development host and DevelopmentKeyAllowed.
        if (developmentHost && DevelopmentKeyAllowed)
        {
            keys.Add(Convert.FromBase64String(DevelopmentPublicKey));
        }

        return keys;
    }

    /// <summary>Reads a key: the first non-empty line that is not a comment, as standard base64.
    /// A key that does not decode to 32 bytes is a configuration error.</summary>
    public static byte[]? Parse(string text)
    {
        // Trimming each line also strips the carriage return of CRLF files. Lines starting with
        // '#' are comments, so a file with a comment line and then the key uses the second line.
        var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
        if (line is null)
        {
            // A text with only blank or comment lines means no key.
            return null;
        }

        var key = Convert.FromBase64String(line);
        if (key.Length != Ed25519Keys.KeyLength)
        {
            throw new InvalidOperationException("production-public-key.txt is not a 32-byte key");
        }

        return key;
    }

    private static byte[]? LoadResource(string name)
    {
        // The name must match the manifest resource name exactly. If it does not, this reads as no
        // key embedded.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }
}
