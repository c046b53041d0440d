/*
 * Shapes for subscription payment: an overview of the current plan, renewal offers and recent
 * payments, and the start and complete calls for gateway and in-app store purchases. A gateway
 * start returns a RedirectUrl. A store start returns a PaymentId and a ProductId, and completion
 * sends the store's purchase data with its signature, getting back a status and the payment
 * record.
 */
namespace ElsaNix.Web.Application.Dtos.Payments;

/// <summary>
/// وضعیت پرداخت اشتراک: بستهٔ فعلی، پیشنهادهای تمدید و پرداخت‌های اخیر.
/// </summary>
public class PaymentOverviewDto
{
    public bool Enabled { get; set; }
    public bool Gateway { get; set; }
    public List<string> Stores { get; set; } = new();
    /// <summary>
    /// StoreKeys starts as an empty dictionary, like the lists beside it, so a client can read all
    /// of them without a null check.
    /// </summary>
    public Dictionary<string, string> StoreKeys { get; set; } = new();
    public string? Blocked { get; set; }
    /// <summary>
    /// Current is nullable, so an overview may carry no current plan and the client must handle
    /// that case.
    /// </summary>
    public PaymentCurrentDto? Current { get; set; }
    public List<PaymentOfferDto> Offers { get; set; } = new();
    public List<PaymentRecordDto> Payments { get; set; } = new();
}

public class PaymentCurrentDto
{
    public string Plan { get; set; } = "";
    public string PlanTitle { get; set; } = "";
    public bool IsTrial { get; set; }
    public string? Source { get; set; }
    public DateTime? ExpiresUtc { get; set; }
}

/// <summary>AmountRial مبلغ کل دوره است؛ UntilUtc پایان انحصاری دوره.</summary>
public class PaymentOfferDto
{
    public string Plan { get; set; } = "";
    public string PlanTitle { get; set; } = "";
    public int Months { get; set; }
    public long AmountRial { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime UntilUtc { get; set; }
    public bool KeepsCurrent { get; set; }
}

public class PaymentRecordDto
{
    public string Id { get; set; } = "";
    public string Plan { get; set; } = "";
    public string PlanTitle { get; set; } = "";
    public int Months { get; set; }
    public long AmountRial { get; set; }
    public string Status { get; set; } = "";
    public string? RefId { get; set; }
    public string? CardPan { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// CompletedUtc and PaidUntilUtc are nullable, unlike CreatedUtc, so a payment record can exist
    /// without a completion time or a paid-until time.
    /// </summary>
    public DateTime? CompletedUtc { get; set; }
    public DateTime? PaidUntilUtc { get; set; }
    public string? UserName { get; set; }
}

public class PaymentStartRequestDto
{
    public string Plan { get; set; } = "";
    public int Months { get; set; }
}

/// <summary>نشانی درگاه که کلاینت به آن هدایت می‌شود.</summary>
public class PaymentStartResponseDto
{
    public string RedirectUrl { get; set; } = "";
}

/// <summary>خرید درون‌برنامه‌ای؛ Store یکی از فروشگاه‌های StoreBilling است.</summary>
public class StorePaymentStartRequestDto
{
    public string Store { get; set; } = "";
    public string Plan { get; set; } = "";
    public int Months { get; set; }
}

public class StorePaymentStartResponseDto
{
    public string PaymentId { get; set; } = "";
    public string ProductId { get; set; } = "";
}

/// <summary>رسید خرید فروشگاه با امضای آن.</summary>
public class StorePaymentCompleteRequestDto
{
    public string Store { get; set; } = "";
    public string PurchaseData { get; set; } = "";
    public string Signature { get; set; } = "";
}

public class StorePaymentCompleteResponseDto
{
    public string Status { get; set; } = "";
    /// <summary>
    /// Payment is nullable, so a completion response may carry a Status with no payment record
    /// attached.
    /// </summary>
    public PaymentRecordDto? Payment { get; set; }
}
