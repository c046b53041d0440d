using System.Globalization;
using System.Text.RegularExpressions;
using ElsaNix.Web.Domain.Time;

namespace ElsaNix.Web.Domain.Backup;

/// <summary>
/// The rules of the backup folder and of the daily automatic backup, apart from the server that
/// runs them. The automatic backup is due once a day at BackupSettings.Time, business-local time;
/// a backup file is named elsanix-{kind}-{local yyyyMMdd-HHmmss}[-n].bak.
/// </summary>
public static partial class BackupPlan
{
    /// <summary>How long after its slot a missing automatic backup counts as late.</summary>
    public static readonly TimeSpan LateAfter = TimeSpan.FromHours(1);

    [GeneratedRegex(@"^elsanix-([a-z]+)-\d{8}-\d{6}(-\d{1,4})?\.bak$", RegexOptions.IgnoreCase)]
    private static partial Regex FileNamePattern();

    /// <summary>Why the settings cannot be saved, or null when they can.</summary>
    public static string? Validate(BackupSettings settings) =>
        settings.KeepCount is < BackupSettings.MinKeepCount or > BackupSettings.MaxKeepCount
            ? $"تعداد نگهداری بکاپ خودکار باید بین {BackupSettings.MinKeepCount} تا {BackupSettings.MaxKeepCount} باشد"
            : null;

    /// <summary>The latest daily slot at or before nowUtc, in UTC.</summary>
    private static DateTime LastSlotUtc(BackupSettings settings, DateTime nowUtc)
    {
        var today = nowUtc.ToLocal().Date;
        var slot = (today + settings.Time.ToTimeSpan()).ToUtc();
        return slot <= nowUtc ? slot : (today.AddDays(-1) + settings.Time.ToTimeSpan()).ToUtc();
    }

    /// <summary>
    /// Enabled, and no automatic backup was taken since the latest slot (or none ever was).
    /// </summary>
    public static bool IsDue(BackupSettings settings, DateTime? lastAutoUtc, DateTime nowUtc) =>
        settings.Enabled && !(lastAutoUtc >= LastSlotUtc(settings, nowUtc));

    /// <summary>Due, and its slot passed more than <see cref="LateAfter"/> ago.</summary>
    public static bool IsLate(BackupSettings settings, DateTime? lastAutoUtc, DateTime nowUtc) =>
        IsDue(settings, lastAutoUtc, nowUtc) && nowUtc - LastSlotUtc(settings, nowUtc) > LateAfter;

    /// <summary>When the next automatic backup runs: now when one is due, else the next slot; null when disabled.</summary>
    public static DateTime? NextRunUtc(BackupSettings settings, DateTime? lastAutoUtc, DateTime nowUtc)
    {
        if (!settings.Enabled)
            return null;
        if (IsDue(settings, lastAutoUtc, nowUtc))
            return nowUtc;
        return LastSlotUtc(settings, nowUtc).ToLocal().AddDays(1).ToUtc();
    }

    /// <summary>The automatic backups past the newest keepCount; manual, uploaded and safety backups stay.</summary>
    public static IEnumerable<BackupFile> Expired(IEnumerable<BackupFile> files, int keepCount) =>
        files.Where(f => f.Kind == BackupKind.Auto)
            .OrderByDescending(f => f.CreatedAtUtc)
            .Skip(keepCount)
            .ToList();

    /// <summary>The name of a new backup file; index 0 has no suffix, a later one is added when the name is taken.</summary>
    public static string FileName(BackupKind kind, DateTime nowUtc, int index = 0) =>
        $"elsanix-{kind.ToString().ToLowerInvariant()}-{nowUtc.ToLocal().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}"
        + (index > 0 ? "-" + index.ToString(CultureInfo.InvariantCulture) : "") + ".bak";

    /// <summary>
    /// Only names FileName makes: no folder part, no other extension, so a name from a request
    /// cannot reach outside the backup folder.
    /// </summary>
    public static bool IsSafeFileName(string? fileName) =>
        fileName is { Length: <= 120 } && FileNamePattern().IsMatch(fileName);

    /// <summary>The kind a file name carries; Other when it names none.</summary>
    public static BackupKind KindOf(string fileName)
    {
        var match = FileNamePattern().Match(fileName);
        return match.Success && Enum.TryParse<BackupKind>(match.Groups[1].Value, true, out var kind)
            ? kind
            : BackupKind.Other;
    }
}
