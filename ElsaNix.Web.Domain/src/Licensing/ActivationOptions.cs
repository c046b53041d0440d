namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// Settings for activating the server: where to call, which host to send, and whether a copy of
/// the clock mark is kept in a file.
/// </summary>
public sealed class ActivationOptions
{
    /// <summary>
    /// Settings left out of this section keep the defaults below, and ClockMirror stays null rather
    /// than false.
    /// </summary>
    public const string SectionName = "Activation";

    /// <summary>Where activation calls go.</summary>
    public string Url { get; set; } = "https://api.vendor.example";

    /// <summary>The host sent with activation calls.</summary>
    public string? Host { get; set; }

    /// <summary>Whether an extra copy of the clock mark is kept in a file.</summary>
    public bool? ClockMirror { get; set; }

    /// <summary>Where the extra copy lives.</summary>
    public string? ClockMirrorFile { get; set; }
}
