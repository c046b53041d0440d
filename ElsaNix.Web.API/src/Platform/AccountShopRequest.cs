/*
 * Immutable records carrying shop or install account request data; the pay variants add a plan and
 * month count.
 */
namespace ElsaNix.Web.API.Platform
{
    /// <summary>
    /// FirstOnly defaults to false and Ref to null when omitted.
    /// </summary>
    public sealed record AccountShopRequest(string Shop, string ShopName, string Mobile, bool FirstOnly = false, string? Ref = null);
    public sealed record AccountShopPayRequest(string Shop, string Plan, int Months);
    public sealed record AccountInstallRequest(string Id, string? Name, string Mobile);
    public sealed record AccountInstallPayRequest(string Id, string? Name, string Mobile, string Plan, int Months);
}
