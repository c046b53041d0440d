using System.Security.Claims;
using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;

namespace ElsaNix.Web.API.Structure;

// Resolves which alerts one recipient is entitled to by running the authorization policies.
public static class AlertAccessResolver
{
   /// <summary>
   /// Backup and Subscription both rest on RequireAdmin, so they are always granted together.
   /// </summary>
   public static async Task<AlertAccess> ResolveAsync(IAuthorizationService authorization, ClaimsPrincipal user)
   {
      return new AlertAccess
      {
         ReceivedCheques = await Allowed(authorization, user, "ManageCustomerAccounts"),
         PaidCheques = await Allowed(authorization, user, "ManageSupplierAccounts"),
         LowStock = await Allowed(authorization, user, "ViewPurchaseReports"),
         Backup = await Allowed(authorization, user, "RequireAdmin"),
         Subscription = await Allowed(authorization, user, "RequireAdmin"),
      };
   }

   // Builds a principal for an e-mail recipient carrying its user, seller, branch and roles,
   // so authorization policies can be evaluated for it without a session.
   public static ClaimsPrincipal PrincipalFor(EmailRecipient r)
   {
      var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, r.UserId.ToString()), new(ClaimTypes.Name, r.UserName) };
      if (r.SellerId is { } seller) claims.Add(new Claim("SellerId", seller.ToString()));
      if (r.BranchId is { } branch) claims.Add(new Claim("BranchId", branch.ToString()));
      claims.AddRange(r.Roles.Select(role => new Claim(ClaimTypes.Role, role)));
      // A non-null authentication type makes the identity authenticated, which policies that
      // require a signed-in user need.
      return new ClaimsPrincipal(new ClaimsIdentity(claims, "EmailScheduler"));
   }

   // Gates the digest's alerts and sales section by policy and carries the recipient's scope.
   public static async Task<DigestAccess> DigestAsync(IAuthorizationService authorization, EmailRecipient r)
   {
      // The same principal drives the alerts, the scope and the sales check, so all three agree.
      var principal = PrincipalFor(r);
      return new DigestAccess
      {
         Alerts = await ResolveAsync(authorization, principal),
         Scope = ScopeHelper.BuildScope(principal),
         Sales = await Allowed(authorization, principal, "ViewSalesReports"),
      };
   }

   private static async Task<bool> Allowed(IAuthorizationService authorization, ClaimsPrincipal user, string policy) =>
      (await authorization.AuthorizeAsync(user, policy)).Succeeded;
}
