using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Security;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// Ensures a freshly installed deployment is fully operational without manual SQL work: the
/// database schema is migrated, tenant/organization records exist, and the initial admin user
/// is created from configuration when requested. Each step is idempotent.
/// </summary>
public static class InstallSetup
{
	public static async Task InitializeAsync(IServiceProvider services, IConfiguration configuration,
		bool initialAdmin, CancellationToken ct = default)
	{
		using (var scope = services.CreateScope())
		{
			var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
			var pending = await dbContext.Database.GetPendingMigrationsAsync(ct);
			if (pending.Any())
			{
				await dbContext.Database.MigrateAsync(ct);
			}
		}

		// Seeding uses a new scope after migration, so its queries run against the upgraded
		// schema.
		using (var scope = services.CreateScope())
		{
			var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
			var sellerRepo = scope.ServiceProvider.GetRequiredService<ElsaNix.Web.Domain.Repositories.Org.ISellerRepository>();
			var branchRepo = scope.ServiceProvider.GetRequiredService<ElsaNix.Web.Domain.Repositories.Org.IBranchRepository>();

			// Fallback order is the seller named "Default Seller", then any first seller, then a
			// new one, so a renamed default is reused rather than duplicated.
			var defaultSeller = (await sellerRepo.GetByNameAsync("Default Seller", ct))
				?? (await sellerRepo.GetFirstAsync(ct))
				?? new Seller { Name = "Default Seller" };
			// Id 0 means the seller was not loaded from the database and still needs inserting.
			if (defaultSeller.Id == 0)
			{
				sellerRepo.Add(defaultSeller);
			}
			// Saving here gives a new seller its database-generated Id. Without it, the branch
			// below would be linked to seller Id 0.
			await uow.SaveChangesAsync(ct);

			var branches = await branchRepo.GetBySellerAsync(defaultSeller.Id, ct);
			// A main branch is added only when the seller has no branches at all; existing
			// branches are kept whatever their names.
			if (branches.Count == 0)
			{
				branchRepo.Add(new Branch { SellerId = defaultSeller.Id, Name = "Main Branch" });
			}

			// Every role of RoleNames exists, so staff accounts can be given the roles the policies name.
			var roleRepo = scope.ServiceProvider.GetRequiredService<ElsaNix.Web.Domain.Repositories.Security.IRoleRepository>();
			foreach (var roleName in RoleNames.Staff.Prepend(RoleNames.Admin))
			{
				if (await roleRepo.GetByNameAsync(roleName, ct) == null)
				{
					roleRepo.Add(new Role { Name = roleName });
				}
			}
			await uow.SaveChangesAsync(ct);
		}

		if (initialAdmin)
		{
			await SeedInitialSecurityAsync(services, configuration);
		}

		// Loads the persisted license state (if any).
		using (var scope = services.CreateScope())
		{
			var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();
			await licenseService.LoadAsync(ct);
		}
	}

	private static async Task SeedInitialSecurityAsync(IServiceProvider services, IConfiguration configuration)
	{
		using (var scope = services.CreateScope())
		{
			var initialAdmin = scope.ServiceProvider.GetRequiredService<IInitialAdminService>();

			// Results other than the three cases below produce no log entry.
			switch (await initialAdmin.EnsureInitialAdminAsync(configuration["InitialAdmin:UserName"],
				configuration["InitialAdmin:Password"], default))
			{
				case InitialAdminResult.Created:
					Serilog.Log.Warning("Initial admin user was created from InitialAdmin settings; it must change its password " +
						"on first login. Remove InitialAdmin settings now");
					break;
				case InitialAdminResult.NotConfigured:
					Serilog.Log.Warning("No admin user exists and InitialAdmin:Password is not set; nobody can log in until the " +
						"initial admin is configured");
					break;
				case InitialAdminResult.UserNameTaken:
					Serilog.Log.Error("No admin user exists but InitialAdmin:UserName belongs to an existing user; the initial admin " +
						"was not created");
					break;
			}

		// After automatic upgrades: the deployed default admin may still use the legacy seeded password.
			if (await initialAdmin.FlagLegacyDefaultPasswordAsync(default))
			{
				Serilog.Log.Warning("Default admin still used the legacy seeded password; a password change is now required on next login");
			}
		}
	}
}
