using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ElsaNix.Web.Domain.Licensing;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace ElsaNix.Web.API.Scheduling;

/// <summary>
/// The machine's own mirrors of the two dates the clock keeps (see <see cref="IClockMirror"/>) — an encrypted
/// file plus a registry string value under HKLM and HKCU: a single copy is enough to bring the evidence back.
/// On other systems than Windows nothing is mirrored.
/// Windows' own DPAPI so the file can't be read or forged anywhere else.
/// </summary>
public sealed class LocalClockMirror : IClockMirror
{
    /// <summary>
    /// Changing these bytes makes every existing file undecryptable, and ReadFile then treats it as
    /// no copy.
    /// </summary>
    private static readonly byte[] Entropy = "ElsaNix.LicenseClock"u8.ToArray();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string RegistryPath = @"SOFTWARE\ElsaNix";
    private const string TrialValue = "LicenseTrialStarted";
    private const string SeenValue = "LicenseLastSeen";

    private readonly IOptionsMonitor<ActivationOptions> _options;
    private readonly ILogger<LocalClockMirror> _log;
    private bool _warned;

    public LocalClockMirror(IOptionsMonitor<ActivationOptions> options, ILogger<LocalClockMirror> log)
    {
        _options = options;
        _log = log;
    }

    /// Where the file copy lives (\ProgramData\ElsaNix\…) — overridable by option.
    public string FilePath => string.IsNullOrWhiteSpace(_options.CurrentValue.ClockMirrorFile)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElsaNix", "license-clock.dat")
        : _options.CurrentValue.ClockMirrorFile;

    public ClockMark? Read()
    {
        // Earliest trial start and latest last-seen win, so rolling back or deleting one copy
        // can't undo what another holds. Trial starts 10 and 12 with last-seen 50 and 40 merge to
        // 10 and 50. Null when no copy reads.
        ClockMark? acc = null;
        foreach (var mark in new[] { ReadFile(), ReadRegistry(Registry.LocalMachine), ReadRegistry(Registry.CurrentUser) })
            if (mark is not null) acc = acc is null
                ? mark
                : new ClockMark(Min(acc.TrialStartedUtc, mark.TrialStartedUtc), Max(acc.LastSeenUtc, mark.LastSeenUtc));
        return acc;
    }

    public void Write(ClockMark mark)
    {
        try
        {
            // This return leaves Write entirely, so the registry steps below are never reached
            // either.
            if (!OperatingSystem.IsWindows()) return;
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(mark, Json);
            // Written beside the target and then moved over it, so a reader never sees a
            // half-written file and a failed write leaves the old one in place.
            var tmp = path + ".tmp";
            // Machine scope: any account on this machine can decrypt it, but no other machine can.
            File.WriteAllBytes(tmp, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { Warn("file", e); }

        if (!WriteRegistry(Registry.LocalMachine, mark))   // HKLM first; machines without admin rights fall back to HKCU
            WriteRegistry(Registry.CurrentUser, mark);
    }

    private ClockMark? ReadFile()
    {
        try
        {
            // Any read, decrypt or parse failure counts as no copy, so a damaged file is skipped
            // rather than failing Read.
            if (!OperatingSystem.IsWindows() || !File.Exists(FilePath)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<ClockMark>(bytes, Json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
    }

    private static ClockMark? ReadRegistry(RegistryKey root)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return null;
            using var key = root.OpenSubKey(RegistryPath);
            // Both values must be present and parse as plain digits (no sign or spaces), or this
            // hive's copy is ignored; ticks past DateTime's range throw ArgumentException and are
            // also ignored.
            return key?.GetValue(TrialValue) is string trial && key.GetValue(SeenValue) is string seen
                && long.TryParse(trial, NumberStyles.None, CultureInfo.InvariantCulture, out var t)
                && long.TryParse(seen, NumberStyles.None, CultureInfo.InvariantCulture, out var s)
                ? new ClockMark(new DateTime(t, DateTimeKind.Utc), new DateTime(s, DateTimeKind.Utc))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { return null; }
    }

    private bool WriteRegistry(RegistryKey root, ClockMark mark)
    {
        try
        {
            // True so the caller doesn't go on to try HKCU.
            if (!OperatingSystem.IsWindows()) return true;
            using var key = root.CreateSubKey(RegistryPath, true);
            if (key is null) return false;
            key.SetValue(TrialValue, mark.TrialStartedUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            key.SetValue(SeenValue, mark.LastSeenUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only the HKCU failure warns: HKLM failing is expected without admin rights, and HKCU
            // is the last try.
            if (root == Registry.CurrentUser) Warn("registry", e);
            return false;   // HKLM not writable without admin rights — the user hive below it may still be
        }
    }

    // Warned once per run — Write is called often, and a broken mirror shouldn't drown the log.
    private void Warn(string where, Exception e)
    {
        // One flag covers file and registry: after the first warning, no failure of either is
        // logged again for the life of the process.
        if (_warned) return;
        _warned = true;
        _log.LogWarning("[License] The clock's copy in the {Where} could not be written: {Error}", where, e.Message);
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
}
