/*
 * Checks the licensing rules through the subscription that LicenseSubscriptionProvider derives
 * from a LicenseState clock snapshot, optional LicensingOptions and a LicenseTrust, and through
 * SubscriptionTerms.Apply at a given moment. Each test sets the clock on a fresh state, reads
 * Current through CurrentOf, and asserts plan, features, limits and phase. The last test skips the
 * provider and applies terms to hand-built subscriptions at fixed instants.
 */
using ElsaNix.Web.Domain.Licensing;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.Tests.Domain;

/// <summary>The trial, plan and expiry rules every feature gate rests on.</summary>
public class LicensingRulesTests
{
    /// <summary>
    /// Builds a new provider on each call, so every read reflects the state as it is then; with no
    /// arguments it uses an empty trust list and default options, wrapped in StaticOptions.
    /// </summary>
    private static Subscription CurrentOf(LicenseState state, LicensingOptions? options = null, LicenseTrust? trust = null) =>
        new LicenseSubscriptionProvider(state, trust ?? new LicenseTrust([]), new StaticOptions(options ?? new LicensingOptions())).Current;

    [Fact]
    public void A_clock_trial_is_the_Basic_plan_for_its_days_then_read_only()
    {
        var state = new LicenseState();
        // The trial began two days ago and the clock was last seen five minutes ago, so the trial
        // is still running.
        state.SetClock(new ClockSnapshot(DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddMinutes(-5)));
        var running = CurrentOf(state);
        Assert.True(running.IsTrial);
        Assert.Equal(PlanCatalog.BasicCode, running.PlanCode);
        Assert.True(running.Has(Feature.Sales));
        Assert.False(running.Has(Feature.AdvancedReports));
        Assert.Equal(1, running.LimitOf(Limit.Branches));
        Assert.NotEqual(SubscriptionPhase.Expired, running.Phase);

        // Moving the start eight days back puts it past the trial: Has turns false while CanRead
        // stays true.
        state.SetClock(new ClockSnapshot(DateTime.UtcNow.AddDays(-8), DateTime.UtcNow.AddMinutes(-5)));
        var ended = CurrentOf(state);
        Assert.Equal(SubscriptionPhase.Expired, ended.Phase);
        Assert.False(ended.Has(Feature.Sales));
        Assert.True(ended.CanRead(Feature.Sales));
    }

    [Fact]
    public void A_plan_in_the_settings_does_not_pass_the_trial_without_trust()
    {
        var state = new LicenseState();
        state.SetClock(new ClockSnapshot(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow));
        // The settings name a larger plan and an extra feature, but with no trusted license they
        // are ignored.
        var current = CurrentOf(state, new LicensingOptions { Plan = "Chain", ExtraFeatures = ["TaxSystem"] });
        Assert.True(current.IsTrial);
        Assert.False(current.Has(Feature.MultiBranch));
        Assert.False(current.Has(Feature.TaxSystem));
    }

    [Fact]
    public void Setting_the_machine_clock_back_neither_revives_the_trial_nor_goes_unnoticed()
    {
        var state = new LicenseState();
        // Last seen after the trial's end, while the machine clock now says the trial is running.
        state.SetClock(new ClockSnapshot(DateTime.UtcNow.AddDays(-3), DateTime.UtcNow.AddDays(5)));
        var current = CurrentOf(state);
        Assert.True(current.ClockBehind);
        Assert.Equal(SubscriptionPhase.Expired, current.Phase);

        // A correction inside the tolerance is absorbed.
        state.SetClock(new ClockSnapshot(DateTime.UtcNow.AddDays(-3), DateTime.UtcNow.AddMinutes(20)));
        Assert.False(CurrentOf(state).ClockBehind);
    }

    [Fact]
    public void A_paid_term_ends_through_grace_while_a_trial_has_none()
    {
        // A fixed UTC end keeps every phase check independent of the real clock.
        var end = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var paid = Subscription.From(PlanCatalog.Business, [], end, "license");
        Assert.Equal(SubscriptionPhase.Active, SubscriptionTerms.Apply(paid, end.AddDays(-30)).Phase);
        Assert.Equal(SubscriptionPhase.Ending, SubscriptionTerms.Apply(paid, end.AddDays(-2)).Phase);
        var grace = SubscriptionTerms.Apply(paid, end.AddDays(1));
        Assert.Equal(SubscriptionPhase.Grace, grace.Phase);
        Assert.True(grace.Has(Feature.Excel));
        // Exactly end plus GracePeriod already counts as expired.
        Assert.Equal(SubscriptionPhase.Expired, SubscriptionTerms.Apply(paid, end + SubscriptionTerms.GracePeriod).Phase);

        var trial = Subscription.Trial(end.AddDays(-7), 7);
        // A seven-day trial that ends at end is expired one tick later, with no grace.
        Assert.Equal(SubscriptionPhase.Expired, SubscriptionTerms.Apply(trial, end.AddTicks(1)).Phase);
    }

    /// <summary>
    /// Returns the one options value for every name; OnChange returns null, so no reload is ever
    /// signalled.
    /// </summary>
    private sealed class StaticOptions(LicensingOptions value) : IOptionsMonitor<LicensingOptions>
    {
        public LicensingOptions CurrentValue => value;
        public LicensingOptions Get(string? name) => value;
        public IDisposable? OnChange(Action<LicensingOptions, string?> listener) => null;
    }
}
