/*
 * Builds a read-only snapshot of the current subscription for clients from one call to the
 * subscription service. Plan fields are copied from the status's Subscription. Every Feature and
 * Limit value is then listed, with plan names and enum names turned into strings. Features holds
 * only the enabled names, while AllFeatures lists every feature with its enabled and read-only
 * flags. The lists follow the order that Enum.GetValues returns.
 */
using ElsaNix.Web.Application.Dtos.Licensing;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class SubscriptionFacade : ISubscriptionFacade
{
    private readonly ISubscriptionService _service;

    public SubscriptionFacade(ISubscriptionService service) { _service = service; }

    public async Task<SubscriptionResponseDto> GetAsync(CancellationToken ct = default)
    {
        var status = await _service.GetStatusAsync(ct);
        var s = status.Subscription;
        // Phase is sent as its enum name in lower case. For a limit, Used is null when the status
        // has no usage entry for it, so callers can tell an untracked limit from a count of zero.
        return new SubscriptionResponseDto
        {
            Plan = s.PlanCode,
            PlanTitle = s.PlanTitle,
            Source = s.Source,
            ExpiresUtc = s.ExpiresUtc,
            Phase = s.Phase.ToString().ToLowerInvariant(),
            IsTrial = s.IsTrial,
            GraceEndsUtc = s.GraceEndsUtc,
            DaysLeft = s.DaysLeft,
            ClockBehind = s.ClockBehind,
            Features = Enum.GetValues<Feature>().Where(s.Has).Select(f => f.ToString()).ToList(),
            ReadOnlyFeatures = Enum.GetValues<Feature>().Where(s.ReadOnlyFeatures.Contains).Select(f => f.ToString()).ToList(),
            AllFeatures = Enum.GetValues<Feature>().Select(f => new SubscriptionFeatureDto
            {
                Code = f.ToString(),
                Title = LicensingTitles.Of(f),
                Enabled = s.Has(f),
                ReadOnly = s.ReadOnlyFeatures.Contains(f),
            }).ToList(),
            Limits = Enum.GetValues<Limit>().Select(l => new SubscriptionLimitDto
            {
                Code = l.ToString(),
                Title = LicensingTitles.Of(l),
                Max = s.LimitOf(l),
                Used = status.Used.TryGetValue(l, out var u) ? u : (int?)null,
            }).ToList(),
        };
    }
}
