/*
 * Loads a JSON settings file into a mutable tree, lets callers list, add, disable and remove shop
 * entries under Tenancy:Tenants, and writes the whole tree back. Property names are looked up
 * case-insensitively, but existing keys keep their spelling, so a file written with "tenancy" or
 * "tenants" is edited in place. Every change stays in memory until Save. A missing or blank file
 * starts as an empty object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.Domain.Tenancy;

namespace ElsaNix.Web.API.Tenancy;

// Reads and writes the Tenancy:Tenants table of a JSON settings file, editing the JSON
// directly (case-insensitively, keeping the file's casing).
public sealed class TenantsFile
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly JsonObject _root;

    private TenantsFile(string path, JsonObject root)
    {
        Path = path;
        _root = root;
    }

    public string Path { get; }

    public static TenantsFile Load(string path)
    {
        path = System.IO.Path.GetFullPath(path);
        if (!System.IO.File.Exists(path))
        {
            return new TenantsFile(path, new JsonObject());
        }

        var text = System.IO.File.ReadAllText(path);
        // Comments are skipped while parsing, so a later Save writes the file without them. A
        // top-level array or scalar is rejected.
        var root = string.IsNullOrWhiteSpace(text)
            ? new JsonObject()
            : JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            }) as JsonObject
              ?? throw new InvalidOperationException($"{path} is not a JSON object");
        return new TenantsFile(path, root);
    }

    // All shops in the file, disabled ones included.
    public IReadOnlyDictionary<string, TenantSettings> Tenants()
    {
        var byId = new Dictionary<string, TenantSettings>(StringComparer.OrdinalIgnoreCase);
        var tenants = FindTenants();
        if (tenants is null)
        {
            return byId;
        }

        // Entries whose value is not a JSON object are skipped. Because byId ignores case, if two
        // keys differ only in case, the later one wins.
        foreach (var (id, node) in tenants)
        {
            if (node is not JsonObject shop)
            {
                continue;
            }

            // Disabled is true only for JSON true or a string that bool.TryParse reads as true,
            // such as "True". A value like "yes" or 1 counts as enabled.
            byId[id] = new TenantSettings
            {
                ConnectionString = Value(shop, nameof(TenantSettings.ConnectionString))?.GetValue<string>(),
                PlatformSignupId = Value(shop, nameof(TenantSettings.PlatformSignupId))?.GetValue<string>(),
                ProvisioningId = Value(shop, nameof(TenantSettings.ProvisioningId))?.GetValue<string>(),
                Disabled = Value(shop, nameof(TenantSettings.Disabled)) is { } disabled &&
                    (disabled.GetValueKind() == JsonValueKind.True ||
                     (disabled.GetValueKind() == JsonValueKind.String &&
                      bool.TryParse(disabled.GetValue<string>(), out var set) && set)),
            };
        }

        return byId;
    }

    public bool Contains(string id) => Key(id) is not null;

    // Pair with Save.
    public void Add(string id, string connectionString, string platformSignupId = null)
    {
        // The check ignores case, so adding "shopa" when "ShopA" exists throws.
        if (Contains(id))
        {
            throw new InvalidOperationException($"Shop {id} is already in {Path}");
        }

        // Missing Tenancy and Tenants objects are created here. A null signup id is stored as "-".
        // Each new shop gets a fresh 32-hex-digit provisioning id.
        EnsureTenants()[id] = new JsonObject
        {
            [nameof(TenantSettings.ConnectionString)] = connectionString,
            [nameof(TenantSettings.PlatformSignupId)] = platformSignupId ?? "-",
            [nameof(TenantSettings.ProvisioningId)] = Guid.NewGuid().ToString("N"),
        };
    }

    public void SetDisabled(string id, bool disabled)
    {
        var shop = Shop(id);
        // Every casing of Disabled is removed first. Enabling therefore leaves no key rather than
        // false, and disabling writes exactly one "Disabled": true.
        RemoveValue(shop, nameof(TenantSettings.Disabled));
        if (disabled)
        {
            shop[nameof(TenantSettings.Disabled)] = true;
        }
    }

    public void Remove(string id)
    {
        var key = Key(id) ?? throw new InvalidOperationException($"Shop {id} is not in {Path}");
        // A non-null key means Tenants was found, so FindTenants is not null here.
        FindTenants().Remove(key);
    }

    // Atomically replaces the file.
    public void Save()
    {
        var dir = System.IO.Path.GetDirectoryName(Path)!;
        System.IO.Directory.CreateDirectory(dir);
        // The dot-prefixed, uniquely named temporary file sits in the target's directory, so the
        // Move replaces the target in one step on the same volume. If the Move fails, the
        // temporary file is deleted and the exception rethrown.
        var tmp = System.IO.Path.Combine(dir, $".{System.IO.Path.GetFileName(Path)}.{Guid.NewGuid():N}.tmp");
        System.IO.File.WriteAllText(tmp, _root.ToJsonString(Indented));
        try
        {
            System.IO.File.Move(tmp, Path, overwrite: true);
        }
        catch
        {
            System.IO.File.Delete(tmp);
            throw;
        }
    }

    // Tenancy/Tenants path
    private JsonObject FindTenants() =>
        Value(_root, "Tenancy") is JsonObject tenancy &&
        Value(tenancy, "Tenants") is JsonObject tenants
            ? tenants
            : null;

    private JsonObject EnsureTenants()
    {
        if (Value(_root, "Tenancy") is not JsonObject tenancy)
        {
            tenancy = new JsonObject();
            _root["Tenancy"] = tenancy;
        }

        if (Value(tenancy, "Tenants") is not JsonObject tenants)
        {
            tenants = new JsonObject();
            tenancy["Tenants"] = tenants;
        }

        return tenants;
    }

    // The file's own (possibly differently cased) key for a shop id.
    private string Key(string id) =>
        FindTenants()?.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws both when the id is absent and when its entry is not a JSON object.
    /// </summary>
    private JsonObject Shop(string id) =>
        Key(id) is { } key && FindTenants()[key] is JsonObject shop
            ? shop
            : throw new InvalidOperationException($"Shop {id} is not in {Path}");

    /// <summary>
    /// Returns the first case-insensitive match. It is null both when no property matches and when
    /// the property holds JSON null.
    /// </summary>
    private static JsonNode Value(JsonObject obj, string name) =>
        obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    private static void RemoveValue(JsonObject obj, string name)
    {
        // Keys are copied with ToList before removing, since changing the object while enumerating
        // it would throw.
        foreach (var key in obj.Select(p => p.Key).Where(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            obj.Remove(key);
        }
    }
}
