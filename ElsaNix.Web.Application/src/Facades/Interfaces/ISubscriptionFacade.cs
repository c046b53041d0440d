/*
 * Declares one parameterless asynchronous read of the subscription as a SubscriptionResponseDto.
 */
using ElsaNix.Web.Application.Dtos.Licensing;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface ISubscriptionFacade
{
    Task<SubscriptionResponseDto> GetAsync(CancellationToken ct = default);
}
