using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Security;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// First-run bootstrap and admin recovery. If any admin already exists, creation stops
/// immediately — it never changes or recreates an admin that's already there. Otherwise
/// it creates one from the supplied password, attached to the default seller's main
/// branch. Every validation runs before anything is written, and the User + UserRole
/// pair is written in one transaction.
/// </summary>
public class InitialAdminService : IInitialAdminService
{
    private const string DefaultUserName = "admin";
    private const string LegacyDefaultPassword = "Admin@123";

    private readonly IUserRepository _users;
    private readonly IRoleRepository _roles;
    private readonly IUserRoleRepository _userRoles;
    private readonly ISellerRepository _sellers;
    private readonly IBranchRepository _branches;
    private readonly IPasswordHasherService _passwordHasher;
    private readonly ISessionService _sessions;
    private readonly IAuditLogRepository _auditLogs;
    private readonly IUnitOfWork _uow;

    public InitialAdminService(
        IUserRepository users,
        IRoleRepository roles,
        IUserRoleRepository userRoles,
        ISellerRepository sellers,
        IBranchRepository branches,
        IPasswordHasherService passwordHasher,
        ISessionService sessions,
        IAuditLogRepository auditLogs,
        IUnitOfWork uow)
    {
        _users = users;
        _roles = roles;
        _userRoles = userRoles;
        _sellers = sellers;
        _branches = branches;
        _passwordHasher = passwordHasher;
        _sessions = sessions;
        _auditLogs = auditLogs;
        _uow = uow;
    }

    public async Task<InitialAdminResult> EnsureInitialAdminAsync(
        string userName, string? password, CancellationToken ct = default)
    {
        // The Admin role must exist before anything else, even on a database that
        // skipped seeding.
        var adminRole = await _roles.GetByNameAsync("Admin", ct);
        // The new role is saved at once, outside the later transaction, so it stays even if admin
        // creation returns early or rolls back.
        if (adminRole == null)
        {
            adminRole = new Role { Name = "Admin" };
            _roles.Add(adminRole);
            await _uow.SaveChangesAsync(ct);
        }

        // Any existing admin, whatever its name, ends the call here, and its password is never
        // touched.
        if (await _users.AnyUserInRoleAsync("Admin", ct))
            return InitialAdminResult.AlreadyExists;

        // No password supplied: no admin is created. Checked before the password
        // policy, so a missing password is never reported as a weak one.
        if (string.IsNullOrWhiteSpace(password))
            return InitialAdminResult.NotConfigured;

        // A blank name falls back to the default. The password policy and the duplicate check both
        // see the trimmed name that is actually stored.
        userName = string.IsNullOrWhiteSpace(userName) ? DefaultUserName : userName.Trim();
        PasswordPolicy.Validate(password, userName);

        // A non-admin account already holding the name is reported rather than
        // left to fail the insert.
        if (await _users.GetByUserNameAsync(userName, ct) != null)
            return InitialAdminResult.UserNameTaken;

        // Prefer the conventional seller and branch names, falling back to the
        // first seller and its lowest-Id branch.
        var defaultSeller = await _sellers.GetByNameAsync("Default Seller", ct)
            ?? await _sellers.GetFirstAsync(ct);
        // With no seller, both SellerId and BranchId stay null. A seller with no branches gives a
        // null BranchId. In either case the admin is still created.
        var mainBranch = defaultSeller == null
            ? null
            : await _branches.GetByNameAsync(defaultSeller.Id, "Main Branch", ct)
              ?? (await _branches.GetBySellerAsync(defaultSeller.Id, ct)).OrderBy(b => b.Id).FirstOrDefault();

        // The password is hashed before the transaction opens, so only the two inserts run inside
        // it.
        var admin = new User
        {
            UserName = userName,
            PasswordHash = await _passwordHasher.HashAsync(password),
            IsActive = true,
            MustChangePassword = true,
            SellerId = defaultSeller?.Id,
            BranchId = mainBranch?.Id
        };

        await _uow.BeginTransactionAsync(ct);
        try
        {
            _users.Add(admin);
            await _uow.SaveChangesAsync(ct);   // allocates admin.Id

            // This reads admin.Id, so it must follow the first save.
            _userRoles.Add(new UserRole { UserId = admin.Id, RoleId = adminRole.Id });
            await _uow.SaveChangesAsync(ct);

            await _uow.CommitAsync(ct);
        }
        catch
        {
            // Rolls back only the user and link inserts. An Admin role created above has already
            // been saved and remains.
            await _uow.RollbackAsync(ct);
            throw;
        }

        return InitialAdminResult.Created;
    }

    public async Task<bool> FlagLegacyDefaultPasswordAsync(CancellationToken ct = default)
    {
        var admin = await _users.GetByUserNameAsync(DefaultUserName, ct);
        // Absent or already flagged: returns false without running a hash check.
        if (admin == null || admin.MustChangePassword)
            return false;

        // An admin still using the legacy default password must set a new one at the
        // next login.
        if (!await _passwordHasher.VerifyAsync(LegacyDefaultPassword, admin.PasswordHash))
            return false;

        // Only the flag changes; the stored hash is left as it is.
        admin.MustChangePassword = true;
        await _uow.SaveChangesAsync(ct);
        return true;
    }

    public async Task<AdminResetResult> ResetAdminPasswordAsync(
        string? userName, string password, string actor, CancellationToken ct = default)
    {
        // This list goes back in every result, so the caller can show which admins exist.
        var admins = await _users.GetUserNamesInRoleAsync("Admin", ct);

        if (admins.Count == 0)
            return new AdminResetResult(AdminResetOutcome.NoAdmin, null, admins);

        // Pick the target BEFORE validating the password, so that a bad name or an
        // ambiguity is reported first.
        string name;

        if (!string.IsNullOrWhiteSpace(userName))
        {
            var given = userName.Trim();
            // The match ignores case, but the stored spelling is used from here on. For example,
            // "ADMIN" given resolves to "admin".
            var match = admins.FirstOrDefault(a => string.Equals(a, given, StringComparison.OrdinalIgnoreCase));

            if (match == null)
                return new AdminResetResult(AdminResetOutcome.NotAnAdmin, given, admins);

            name = match;
        }
        else if (admins.FirstOrDefault(a => string.Equals(a, DefaultUserName, StringComparison.OrdinalIgnoreCase)) is { } canonical)
        {
            // No name given: the conventional account is the target.
            name = canonical;
        }
        else if (admins.Count == 1)
        {
            // No "admin" to target and no name given, but exactly one admin exists —
            // safe to recover that one.
            name = admins[0];
        }
        else
        {
            // Several admins, none with the default name, and no name given: nothing is changed.
            return new AdminResetResult(AdminResetOutcome.Ambiguous, null, admins);
        }

        var admin = await _users.GetByUserNameAsync(name, ct)
            ?? throw new InvalidOperationException($"Admin '{name}' disappeared during the reset");

        // The policy is checked only after the target is settled, against the stored user name.
        PasswordPolicy.Validate(password, admin.UserName);

        admin.PasswordHash        = await _passwordHasher.HashAsync(password);
        admin.MustChangePassword  = true;
        // Clearing failures and lockout and reactivating the account let a recovered admin log in
        // straight away.
        admin.AccessFailedCount   = 0;
        admin.LockoutEndUtc       = null;
        admin.IsActive            = true;

        // Record the reset in the audit log under the operator's name.
        var audit = AuditEvents.About("Update", admin, "ServerCommand", null);
        // The operator name is cut to 100 characters; a 130-character name keeps its first 100.
        audit.UserName = actor.Length <= AuditLog.UserNameMaxLength ? actor : actor[..AuditLog.UserNameMaxLength];
        _auditLogs.Add(audit);

        // Revoke every session of the reset admin.
        await _sessions.RevokeAsync(admin, SessionRevocation.AllSessions, ct);

        // Reports the stored spelling, not the name as typed.
        return new AdminResetResult(AdminResetOutcome.Reset, admin.UserName, admins);
    }
}
