/*
 * Declares the authorization policy names and registers each policy. Every endpoint without its
 * own policy needs an authenticated user. Admin passes every named policy, and the two scoped
 * policies also admit staff who carry the matching claim.
 */
using ElsaNix.Web.Domain.Models.Security;
using Microsoft.AspNetCore.Authorization;

namespace ElsaNix.Web.API.Structure;

public static class AuthorizationPolicies
{
    /// <summary>
    /// nameof makes each policy's string equal its identifier, for example "Sell".
    /// </summary>
    public const string RequireAdmin = nameof(RequireAdmin);
    public const string SellerScoped = nameof(SellerScoped);
    public const string BranchScoped = nameof(BranchScoped);
    public const string Sell = nameof(Sell);
    public const string ManageCatalog = nameof(ManageCatalog);
    public const string ManageInventory = nameof(ManageInventory);
    public const string ViewInvoices = nameof(ViewInvoices);
    public const string ReturnSales = nameof(ReturnSales);
    public const string ViewCustomers = nameof(ViewCustomers);
    public const string ReceiveFromCustomers = nameof(ReceiveFromCustomers);
    public const string ManageCustomerAccounts = nameof(ManageCustomerAccounts);
    public const string ViewSuppliers = nameof(ViewSuppliers);
    public const string ManageSupplierAccounts = nameof(ManageSupplierAccounts);
    public const string ViewSalesReports = nameof(ViewSalesReports);
    public const string ViewPurchaseReports = nameof(ViewPurchaseReports);
    public const string ManageOnlineOrders = nameof(ManageOnlineOrders);

    public static void Configure(AuthorizationOptions options)
    {
        // The fallback applies only to endpoints that carry no authorization metadata, so
        // anonymous access has to be allowed explicitly.
        options.FallbackPolicy = new AuthorizationPolicyBuilder()
            .RequireAuthenticatedUser()
            .Build();

        options.AddPolicy(RequireAdmin, p => p.RequireRole("Admin"));
        // Admin passes without any SellerId claim. A user in a RoleNames.Staff role needs a
        // non-empty SellerId claim, and a user with the claim but no staff role fails.
        options.AddPolicy(SellerScoped, p => p.RequireAssertion(ctx =>
            ctx.User.IsInRole("Admin") ||
            (RoleNames.Staff.Any(ctx.User.IsInRole) &&
             !string.IsNullOrEmpty(ctx.User.FindFirst("SellerId")?.Value))));
        // This uses the same rule as SellerScoped, but with the BranchId claim.
        options.AddPolicy(BranchScoped, p => p.RequireAssertion(ctx =>
            ctx.User.IsInRole("Admin") ||
            (RoleNames.Staff.Any(ctx.User.IsInRole) &&
             !string.IsNullOrEmpty(ctx.User.FindFirst("BranchId")?.Value))));

        // RequireRole with several roles passes if the user has any one of them, so Sell admits
        // Admin, Manager or Cashier.
        AddRolePolicy(options, Sell, "Manager", "Cashier");
        AddRolePolicy(options, ManageCatalog, "Manager", "Storekeeper");
        AddRolePolicy(options, ManageInventory, "Manager", "Storekeeper");
        AddRolePolicy(options, ReturnSales, "Manager");
        AddRolePolicy(options, ViewInvoices, "Manager", "Cashier", "Accountant");
        AddRolePolicy(options, ViewCustomers, "Manager", "Cashier", "Accountant");
        AddRolePolicy(options, ReceiveFromCustomers, "Manager", "Cashier", "Accountant");
        AddRolePolicy(options, ManageCustomerAccounts, "Manager", "Accountant");
        AddRolePolicy(options, ViewSuppliers, "Manager", "Storekeeper", "Accountant");
        AddRolePolicy(options, ManageSupplierAccounts, "Manager", "Accountant");
        AddRolePolicy(options, ViewSalesReports, "Manager", "Accountant");
        AddRolePolicy(options, ViewPurchaseReports, "Manager", "Storekeeper", "Accountant");
        // Only Admin and OnlineOrderManager pass here. Manager does not.
        AddRolePolicy(options, ManageOnlineOrders, "OnlineOrderManager");
    }

    /// <summary>
    /// The collection expression puts "Admin" ahead of the given roles, so no role policy can leave
    /// Admin out.
    /// </summary>
    private static void AddRolePolicy(AuthorizationOptions options, string name, params string[] roles) =>
        options.AddPolicy(name, p => p.RequireRole(["Admin", .. roles]));
}
