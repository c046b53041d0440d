/*
 * Records sensitive admin actions twice: as a Serilog event and as one JSON object per line
 * appended to the configured audit file. Latest reads that file back newest first. The file path
 * is resolved from the current options on every call. One process-wide lock keeps appends and
 * whole-file reads from interleaving.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Serilog;

namespace ElsaNix.Web.API.Admin;
public sealed record AdminAuditEntry(DateTime AtUtc, string User, string Ip, string Action, string? Target, bool Ok, string? Detail);

/// <summary>کارهای حساس مدیر چه زمانی، روی چی و کی انجام شدند. ورود ناموفق هم اینجا می‌افتد؛ رمز و کد هیچ‌وقت نه.</summary>
public sealed class AdminAudit
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so every instance in the process shares it; as a plain lock it does not coordinate
    /// with other processes writing the same file.
    /// </summary>
    private static readonly object Gate = new();

    public AdminAudit(IOptionsMonitor<PlatformAdminOptions> options)
        => this.options = options;
    private readonly IOptionsMonitor<PlatformAdminOptions> options;

    public void Write(string user, string? ip, string action, string? target = null, bool ok = true, string? detail = null)
    {
        var entry = new AdminAuditEntry(DateTime.UtcNow, user, ip!, action, target, ok, detail);
        Log.ForContext("MessageType", ok ? "Info" : "Error")
            .Information("[Admin] {Action} {Target} by {AdminUser} from {IP}: {Ok} {Detail}", action, target, user, ip, ok, detail);

        var path = Path.GetFullPath(options.CurrentValue.AuditFile);
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, JsonSerializer.Serialize(entry, Json) + Environment.NewLine);
        }
    }

    /// <summary>آخرین رکوردهای فایل، تازه‌ترین اول.</summary>
    public IReadOnlyList<AdminAuditEntry> Latest(int count)
    {
        var path = Path.GetFullPath(options.CurrentValue.AuditFile);
        if (!File.Exists(path)) return [];

        List<AdminAuditEntry> result = [];
        string[] lines;
        lock (Gate) lines = File.ReadAllLines(path);
        // Walks backwards from the last line and stops once count entries are collected, so a
        // count of 0 or less yields an empty list; blank, unparseable and literal null lines are
        // skipped without counting.
        for (var i = lines.Length - 1; i >= 0 && result.Count < count; i--)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            try { if (JsonSerializer.Deserialize<AdminAuditEntry>(lines[i], Json) is { } entry) result.Add(entry); }
            catch (JsonException) { }
        }
        return result;
    }
}
