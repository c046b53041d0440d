/*
 * Reads and writes per-user email settings through an EF Core context. GetAsync and Add work with
 * tracked entities, and Add only stages an insert until the context is saved. GetRecipientsAsync
 * runs one untracked query over emails, users and roles, then copies each row into an
 * EmailRecipient. SetLastDigestAsync updates the database directly, bypassing change tracking.
 */
using Microsoft.EntityFrameworkCore;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Infrastructure.DbContexts;

namespace ElsaNix.Web.Infrastructure.Repositories.Security
{
    public class UserEmailRepository : IUserEmailRepository
    {
        /// <summary>
        /// The context is injected and never disposed here, so its lifetime belongs to the caller.
        /// </summary>
        private readonly ApplicationDbContext _db;

        public UserEmailRepository(ApplicationDbContext context)
        {
            _db = context;
        }

        public Task<UserEmail?> GetAsync(int userId, CancellationToken ct = default)
        {
            // Returns null when the user has no email row. With no ordering, several rows for one
            // user would yield whichever the database returns first.
            return _db.UserEmails.FirstOrDefaultAsync(x => x.UserId == userId, ct);
        }

        public void Add(UserEmail email)
        {
            // Nothing is written until SaveChanges runs on this same context instance.
            _db.UserEmails.Add(email);
        }

        /// <summary>
        /// Returns every active user of the seller that has an email address,
        /// together with the user's role names.
        /// </summary>
        public async Task<List<EmailRecipient>> GetRecipientsAsync(
            int sellerId,
            CancellationToken ct = default)
        {
            // The Where on User becomes a join in SQL, and the projection selects only the listed
            // columns. A user with no roles gets an empty Roles list.
            var rows = await _db.UserEmails
                .AsNoTracking()
                .Where(e => e.Address != null && e.User.IsActive && e.User.SellerId == sellerId)
                .Select(e => new
                {
                    e.UserId,
                    UserName = e.User.UserName,
                    DisplayName = e.User.DisplayName,
                    SellerId = e.User.SellerId,
                    BranchId = e.User.BranchId,
                    Roles = e.User.UserRoles.Select(r => r.Role.Name).ToList(),
                    e.Address,
                    e.DigestEnabled,
                    e.BackupEnabled,
                    e.UnsubscribeToken,
                    e.LastDigestDate,
                })
                .ToListAsync(ct);

            // Fields are copied one by one, so a new EmailRecipient property must be added both to
            // the projection above and here.
            return rows.Select(r => new EmailRecipient
            {
                UserId = r.UserId,
                UserName = r.UserName,
                DisplayName = r.DisplayName,
                SellerId = r.SellerId,
                BranchId = r.BranchId,
                Roles = r.Roles,
                Address = r.Address,
                DigestEnabled = r.DigestEnabled,
                BackupEnabled = r.BackupEnabled,
                UnsubscribeToken = r.UnsubscribeToken,
                LastDigestDate = r.LastDigestDate,
            }).ToList();
        }

        /// <summary>
        /// Written at once, without SaveChanges, so the day stays kept even if the send fails.
        /// </summary>
        public Task SetLastDigestAsync(int userId, DateTime localDate, CancellationToken ct = default)
            => _db.UserEmails
                .Where(x => x.UserId == userId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.LastDigestDate, localDate), ct);
    }
}
