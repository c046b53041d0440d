/*
 * Declares a payment gateway flow: a synchronous overview, an asynchronous start, and completion.
 * The start takes a callback URL and the user's id and name. Completion takes authority and status
 * strings and returns the domain PaymentOutcome.
 */
using ElsaNix.Web.Application.Dtos.Payments;
using ElsaNix.Web.Domain.Services;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// درگاه پرداخت — شروع/تکمیل و وضعیت.
/// </summary>
public interface IPaymentFacade
{
    PaymentOverviewDto GetOverview();
    Task<PaymentStartResponseDto> StartAsync(PaymentStartRequestDto dto, string callbackUrl, int? userId, string userName, CancellationToken ct = default);
    Task<PaymentOutcome> CompleteAsync(string authority, string status, CancellationToken ct = default);

    /// <summary>
    /// Store payment start and completion are synchronous and use their own request and response
    /// DTOs.
    /// </summary>
    StorePaymentStartResponseDto StartStore(StorePaymentStartRequestDto dto, int? userId, string userName);
    StorePaymentCompleteResponseDto CompleteStore(StorePaymentCompleteRequestDto dto);
}
