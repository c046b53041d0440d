namespace ElsaNix.Web.API.Platform;

/// <summary>The installation's asking - code and machine, plus the «فعال‌سازی» click and the version.</summary>
public sealed record ActivationFetchRequest(string? Code, string? ServerId, string? Version, bool Activate);
