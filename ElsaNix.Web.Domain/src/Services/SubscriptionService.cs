/*
 * Builds a subscription status by pairing the installed subscription from the provider with
 * current usage counts read from the user and branch repositories. The counts are queried afresh
 * on each call.
 */
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>مشاهده‌ی وضعیت اشتراک: روی Core با سقف‌های نصب‌شده + تعداد فعلی کاربران و شعب</summary>
public class SubscriptionService : ISubscriptionService
{
    private readonly ISubscriptionProvider _provider;
    private readonly IUserRepository _users;
    private readonly IBranchRepository _branches;

    public SubscriptionService(ISubscriptionProvider provider, IUserRepository users,
        IBranchRepository branches)
    {
        _provider = provider;
        _users = users;
        _branches = branches;
    }

    public async Task<SubscriptionStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // The two counts are awaited one after the other. Devices is added with a null value, so
        // the status holds that key without a measured usage figure.
        var usage = new Dictionary<Limit, int?>
        {
            [Limit.Users] = await _users.CountActiveAsync(ct),
            [Limit.Branches] = await _branches.CountActiveAsync(ct),
            [Limit.Devices] = null,
        };
        return new SubscriptionStatus(_provider.Current, usage);
    }
}
