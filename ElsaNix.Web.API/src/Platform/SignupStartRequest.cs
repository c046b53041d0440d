/*
 * Two request records: a shop's sign-up details, then an id and code to verify.
 */
namespace ElsaNix.Web.API.Platform;

public sealed record SignupStartRequest(string Shop, string ShopName, string Mobile, string Email, string Website, string? Ref = null);

public sealed record SignupVerifyRequest(string Id, string Code);
