namespace ElsaNix.Web.API.Platform;

/// <summary>A buyer's request for an account code at a website.</summary>
public sealed record AccountCodeRequest(string Email, string Website, string? Mobile = null, string? Ref = null);

/// <summary>A sign-in with an account id and its code.</summary>
public sealed record AccountLoginRequest(string Id, string Code);
