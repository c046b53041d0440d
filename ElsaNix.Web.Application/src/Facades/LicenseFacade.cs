/*
 * Exposes the license service as status DTOs. Each operation delegates to the service, then
 * converts the resulting status into a display state, problem text, plan details and activation
 * details. The shared LicenseState supplies the clock and the last activation attempt.
 */
using ElsaNix.Web.Application.Dtos.Licensing;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Services;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades
{
    public class LicenseFacade : ILicenseFacade
    {
        private readonly ILicenseService _service;
        private readonly LicenseState _state;
        public LicenseFacade(ILicenseService service, LicenseState state)
        {
            _service = service;
            _state = state;
        }

        public LicenseStatusResponseDto GetStatus() => ToDto(_service.GetStatus());

        public async Task<LicenseStatusResponseDto> ImportAsync(LicenseImportRequestDto dto, int? userId, CancellationToken ct = default)
            => ToDto(await _service.ImportAsync(dto.Content, userId, ct));

        public async Task<LicenseStatusResponseDto> ActivateAsync(LicenseActivateRequestDto dto, int? userId, CancellationToken ct = default)
            => ToDto(await _service.ActivateAsync(dto.Code, userId, ct));

        /// <summary>
        /// The refresh result is not used; after the refresh completes, the status is read again
        /// through GetStatus.
        /// </summary>
        public async Task<LicenseStatusResponseDto> RefreshAsync(CancellationToken ct = default)
        {
            await _service.RefreshAsync(ct);
            return GetStatus();
        }

        private LicenseStatusResponseDto ToDto(LicenseStatus status)
        {
            var snapshot = status.Snapshot;
            var check = snapshot.Check;
            // Uses the current UTC time when no clock is set.
            var now = _state.Clock?.Now(DateTime.UtcNow) ?? DateTime.UtcNow;
            var offlineTooLong = snapshot.OfflineTooLong(now);

            // The checks run in order, and only a stored license with a valid check can be offline
            // or active. For example, a stored, valid license that has been offline too long gives
            // offline, and Problem then shows the offline text instead of the check message.
            var state = snapshot.Stored == null
                ? "none"
                : check is null or { IsValid: false } ? "invalid"
                : offlineTooLong ? "offline"
                : "active";

            // License details appear only when the payload has a plan definition, and activation
            // details only when the stored license holds an activation code.
            return new LicenseStatusResponseDto
            {
                State = state,
                ServerId = status.ServerId,
                Problem = offlineTooLong
                    ? "این کامپیوتر مدتی است به سایت فروش‌آرا وصل نشده و لایسنس تمدید نشده است. اینترنت را وصل کنید و «بررسی الان» را بزنید"
                    : check?.Message,
                License = check?.Payload is { PlanDefinition: not null } p ? ToDto(p, snapshot.Stored?.ImportedAtUtc) : null,
                CanActivate = _service.CanActivate,
                Activation = snapshot.Stored?.ActivationCode is { } code ? ToDto(code, check?.Payload, offlineTooLong) : null
            };
        }

        private LicenseActivationDto ToDto(string code, LicensePayload? payload, bool offline)
        {
            // The attempt fields come from LicenseState, not from the payload, and are null when
            // no attempt is recorded. The outcome is sent as its enum name in lower case.
            var attempt = _state.LastTry;
            return new LicenseActivationDto
            {
                Code = Activation.Masked(code),
                FetchedUtc = payload?.IssuedUtc,
                OnlineUntilUtc = payload?.OnlineUntilUtc,
                OfflineTooLong = offline,
                LastTryUtc = attempt?.AtUtc,
                LastTryOutcome = attempt?.Outcome.ToString().ToLowerInvariant(),
                LastTryMessage = attempt?.Message
            };
        }

        /// <summary>
        /// Trial licenses get a fixed trial title instead of the plan title. Limits holds one entry
        /// for every Limit enum value, with its maximum taken from the subscription.
        /// </summary>
        private static LicenseInfoDto ToDto(LicensePayload payload, DateTime? importedAtUtc)
        {
            var subscription = payload.ToSubscription();

            return new LicenseInfoDto
            {
                LicenseId = payload.LicenseId,
                CustomerId = payload.CustomerId,
                CustomerName = payload.CustomerName,
                ServerId = payload.ServerId,
                Plan = subscription.PlanCode,
                PlanTitle = payload.Trial ? "دوره‌ی آزمایشی" : subscription.PlanTitle,
                ExtraFeatures = payload.ExtraFeatureValues.Select(v => LicensingTitles.Of(v)).ToList(),
                Limits = Enum.GetValues<Limit>().Select(l => new SubscriptionLimitDto
                {
                    Code = l.ToString(),
                    Title = LicensingTitles.Of(l),
                    Max = subscription.LimitOf(l)
                }).ToList(),
                IssuedUtc = payload.IssuedUtc,
                StartsUtc = payload.StartsUtc,
                ExpiresUtc = payload.ExpiresUtc,
                ImportedAtUtc = importedAtUtc,
                IsTrial = payload.Trial
            };
        }
    }
}
