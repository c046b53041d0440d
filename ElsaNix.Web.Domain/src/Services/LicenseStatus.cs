/*
 * Loads, imports, activates and refreshes the installation's license, and keeps a tamper-resistant
 * clock used for trial and expiry decisions. Each path verifies license text against the trusted
 * keys and this server's id, saves a `License` row through the repository and unit of work, and
 * then publishes a `LicenseSnapshot` to the shared `LicenseState`. `TouchAsync` keeps the stored
 * `LicenseClock` moving only forward, using the optional mirror, a monotonic tick counter and
 * signed issue times. Activation and refresh work only when an activation client is supplied.
 */
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// Pairs this server's id with the license snapshot current at the moment it was built.
/// </summary>
public sealed record LicenseStatus(string ServerId, LicenseSnapshot Snapshot);

public class LicenseService : ILicenseService
{
    private readonly ILicenseRepository _repository;
    private readonly IUnitOfWork _uow;
    private readonly LicenseState _state;
    private readonly LicenseTrust _trust;
    private readonly IServerIdentity _server;
    private readonly IClockMirror? _mirror;
    private readonly ILicenseActivationClient? _activation;

    /// <summary>
    /// Static, so the last tick count is shared by every instance in the process. It is null until
    /// the first touch.
    /// </summary>
    private static long? _touchTicks;

    public LicenseService(
        ILicenseRepository repository,
        IUnitOfWork uow,
        LicenseState state,
        LicenseTrust trust,
        IServerIdentity server,
        IClockMirror? mirror = null,
        ILicenseActivationClient? activation = null)
    {
        _repository = repository;
        _uow = uow;
        _state = state;
        _trust = trust;
        _server = server;
        _mirror = mirror;
        _activation = activation;
    }

    public bool CanActivate => _activation is not null;

    /// <summary>
    /// Touches the clock before verifying, so `LastSeenUtc` is updated before any check that relies
    /// on the clock. No stored license publishes `LicenseSnapshot.None`.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        await TouchAsync(null, atStart: true, ct);

        var stored = await _repository.GetLatestAsync(ct);
        _state.Set(stored is null
            ? LicenseSnapshot.None
            : new LicenseSnapshot(stored, Check(stored)));
    }

    public Task TouchClockAsync(CancellationToken ct = default) =>
        TouchAsync(null, atStart: false, ct);

    /// <summary>
    /// `LastSeenUtc` only moves forward and `TrialStartedUtc` only moves earlier. Changes are saved
    /// only when something moved, but the mirror and the state clock are written on every call.
    /// </summary>
    private async Task TouchAsync(DateTime? signedUtc, bool atStart, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var clock = await _repository.GetClockAsync(ct);
        var changed = false;

        if (clock is null)
        {
            clock = new LicenseClock { TrialStartedUtc = now, LastSeenUtc = now };
            _repository.AddClock(clock);
            changed = true;
        }

        var seen = now;
        var mark = _mirror?.Read();

        if (_mirror is not null)
        {
            var ticks = Environment.TickCount64;
            // If the wall clock now reads earlier than the stored `LastSeenUtc` by more than
            // `BehindTolerance`, elapsed ticks are used instead. For example, with last-seen
            // 10:00, a clock reading 09:00 and 300000 ms of ticks since the last touch, `seen`
            // becomes 10:05. The `ticks > last` test skips the adjustment after a tick-counter
            // reset.
            if (_touchTicks is { } last && now + ClockSnapshot.BehindTolerance < clock.LastSeenUtc && ticks > last)
            {
                seen = Later(seen, clock.LastSeenUtc + TimeSpan.FromMilliseconds(ticks - last));
            }
            _touchTicks = ticks;

            if (atStart)
            {
                // At startup, the newest record time in the repository also lifts `seen`.
                seen = Later(seen, await _repository.GetLatestRecordUtcAsync(ct));
            }
        }

        seen = Later(Later(seen, mark?.LastSeenUtc), signedUtc);

        if (seen > clock.LastSeenUtc)
        {
            clock.LastSeenUtc = seen;
            changed = true;
        }

        // An earlier trial start kept in the mirror overrides the database value.
        if (mark is not null && mark.TrialStartedUtc < clock.TrialStartedUtc)
        {
            clock.TrialStartedUtc = mark.TrialStartedUtc;
            changed = true;
        }

        if (changed)
        {
            await _uow.SaveChangesAsync(ct);
        }

        _mirror?.Write(new ClockMark(clock.TrialStartedUtc, clock.LastSeenUtc));
        _state.SetClock(ClockSnapshot.Of(clock));
    }

    public LicenseStatus GetStatus() => new(_server.ServerId, _state.Snapshot);

    public async Task<LicenseStatus> ImportAsync(string content, int? userId, CancellationToken ct = default)
    {
        var text = content.Trim();
        // Expiry is judged against the state's adjusted clock when one exists, not the raw system
        // time.
        var clockUtc = _state.Clock?.Now(DateTime.UtcNow) ?? DateTime.UtcNow;
        var check = LicenseFile.Verify(text, _trust.Keys, _server.ServerId, clockUtc, rejectExpired: true);

        if (!check.IsValid)
        {
            throw new DomainValidationException(check.Message!);
        }

        // Licenses tied to an activation are refused here, because they must arrive through
        // activation.
        if (check.Payload!.ActivationId is not null)
        {
            throw new DomainValidationException(LicenseCheck.Fail(LicenseError.NeedsActivation).Message!);
        }

        var license = new License
        {
            LicenseId = Cut(check.Payload.LicenseId),
            Content = text,
            ImportedAtUtc = DateTime.UtcNow,
            ImportedByUserId = userId,
        };

        _repository.Add(license);
        await _uow.SaveChangesAsync(ct);

        _state.Set(new LicenseSnapshot(license, check));

        return GetStatus();
    }

    public async Task<LicenseStatus> ActivateAsync(string code, int? userId, CancellationToken ct = default)
    {
        // Without an activation client, code activation is refused before anything is sent.
        if (_activation is null)
        {
            throw new DomainValidationException("فعال‌سازی با کد فقط برای نصب روی کامپیوتر فروشگاه است");
        }

        var normalized = Activation.Normalize(code)
            ?? throw new DomainValidationException("کد فعال‌سازی ۲۰ حرف و رقم است (مثل ABCDE-FGHJK-MNPQR-STVWX)؛ آن را از «حساب من» در سایت فروش‌آرا کپی کنید");

        var reply = await _activation.FetchAsync(normalized, _server.ServerId, activate: true, ct);

        // The attempt is recorded before its outcome is checked, so failed tries also appear in
        // state. A reply with no message gets a fallback depending on whether the service was
        // unreachable.
        _state.SetLastTry(new ActivationTry(DateTime.UtcNow, reply.Outcome, reply.Message));

        if (reply.Outcome != ActivationOutcome.Ok)
        {
            throw new DomainValidationException(reply.Message ?? (reply.Outcome == ActivationOutcome.Unreachable
                ? "سایت فروش‌آرا جواب نداد؛ اتصال اینترنت این کامپیوتر را بررسی کنید و دوباره بزنید"
                : "این کد پذیرفته نشد"));
        }

        await StoreAsync(reply.License!, normalized, userId, ct);

        return GetStatus();
    }

    public async Task<ActivationTry?> RefreshAsync(CancellationToken ct = default)
    {
        var stored = _state.Snapshot.Stored;
        var code = Activation.Normalize(stored?.ActivationCode);

        // Returns null, sending nothing, when there is no client, no stored code that normalizes,
        // or the license is already stopped.
        if (_activation is null || code is null || stored!.StoppedUtc is not null)
        {
            return null;
        }

        var reply = await _activation.FetchAsync(code, _server.ServerId, activate: false, ct);
        var attempt = new ActivationTry(DateTime.UtcNow, reply.Outcome, reply.Message);
        _state.SetLastTry(attempt);

        if (reply.Outcome == ActivationOutcome.Ok)
        {
            await StoreAsync(reply.License!, code, null, ct);
        }
        else if (reply.Outcome == ActivationOutcome.Stopped)
        {
            var row = await _repository.GetLatestTrackedAsync(ct);

            // The stop mark is applied only if the newest stored row is still the one in the
            // snapshot. A license saved in the meantime is left untouched.
            if (row is not null && row.Id == stored.Id)
            {
                row.StoppedUtc = DateTime.UtcNow;
                await _uow.SaveChangesAsync(ct);

                _state.Set(new LicenseSnapshot(row, Check(row)));
            }
        }

        return attempt;
    }

    /// <summary>
    /// False when refresh cannot apply. Otherwise, a license younger than `RefreshAfter` is
    /// refreshed only if its check failed. A license that is older, or has no issue time, is due.
    /// </summary>
    public bool RefreshDue(DateTime clockUtc)
    {
        var snapshot = _state.Snapshot;

        if (_activation is null || snapshot.Stored?.ActivationCode is null || snapshot.Stored.StoppedUtc is not null)
        {
            return false;
        }

        var issued = snapshot.Check?.Payload?.IssuedUtc;
        var now = _state.Clock?.Now(clockUtc) ?? clockUtc;

        if (issued is not null && now - issued.Value < Activation.RefreshAfter)
        {
            return snapshot.Check is not null && !snapshot.Check.IsValid;
        }

        return true;
    }

    private async Task StoreAsync(string text, string code, int? userId, CancellationToken ct)
    {
        // Expired text is still accepted and stored; the check result records its state.
        var check = LicenseFile.Verify(text, _trust.Keys, _server.ServerId, DateTime.UtcNow, rejectExpired: false);

        if (!check.IsValid)
        {
            throw new DomainValidationException(check.Message!);
        }

        if (check.Payload!.ActivationId is null)
        {
            throw new DomainValidationException("جواب سایت فروش‌آرا لایسنس کد فعال‌سازی نبود");
        }

        var license = new License
        {
            LicenseId = Cut(check.Payload.LicenseId),
            Content = text.Trim(),
            ImportedAtUtc = DateTime.UtcNow,
            ImportedByUserId = userId,
            ActivationCode = Activation.Format(code),
        };

        _repository.Add(license);
        await _uow.SaveChangesAsync(ct);

        // Moves the clock up to at least the license's signed issue time before the snapshot is
        // published.
        await TouchAsync(check.Payload.IssuedUtc, atStart: false, ct);

        _state.Set(new LicenseSnapshot(license, check));
    }

    private LicenseCheck Check(License stored)
    {
        var check = LicenseFile.Verify(stored.Content, _trust.Keys, _server.ServerId, DateTime.UtcNow, rejectExpired: false);

        // A row marked stopped turns an otherwise valid check into a `Stopped` failure that keeps
        // the payload. Failed checks pass through unchanged.
        return stored.StoppedUtc is not null && check.IsValid
            ? LicenseCheck.Fail(LicenseError.Stopped, check.Payload)
            : check;
    }

    /// <summary>
    /// For example, a 70-character id keeps its first 64 characters.
    /// </summary>
    private static string Cut(string id) => id.Length <= 64 ? id : id[..64];

    /// <summary>
    /// A null `b` makes the comparison false, so `a` is returned.
    /// </summary>
    private static DateTime Later(DateTime a, DateTime? b) => b > a ? b!.Value : a;
}
