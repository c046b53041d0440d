using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace ElsaNix.Web.Domain.Entities.Sales;

/// <summary>
/// One storefront order. Id is the cart id, set by the storefront, so a second submit of the same
/// cart hits the same key. The lines and the status history are kept as JSON (ItemsJson,
/// HistoryJson); Lines reads the lines back. Version grows with every workflow change.
/// </summary>
[Table("OnlineOrderRequests", Schema = "Sales")]
public class OnlineOrderRequest
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public Guid Id { get; set; }

    [Required, MaxLength(100)]
    public string CaseId { get; set; } = null!;

    public int BranchId { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }

    /// <summary>Amount due, delivery charge included.</summary>
    public decimal Total { get; set; }
    public decimal Discount { get; set; }

    public OnlineOrderDelivery Delivery { get; set; }
    public decimal DeliveryCharge { get; set; }
    [MaxLength(500)]
    public string? DeliveryAddress { get; set; }
    [MaxLength(20)]
    public string? BuyerPhone { get; set; }

    [Required]
    public string ItemsJson { get; set; } = "[]";
    [Required]
    public string HistoryJson { get; set; } = "[]";

    public OnlineOrderStatus Status { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public int? InvoiceId { get; set; }
    [MaxLength(50)]
    public string? TrackingCode { get; set; }

    [MaxLength(100)]
    public string? GatewayAuthority { get; set; }
    [MaxLength(300)]
    public string? GatewayRedirectUrl { get; set; }
    [MaxLength(50)]
    public string? GatewayReference { get; set; }
    public DateTimeOffset? PaidUtc { get; set; }
    [MaxLength(50)]
    public string? AuditCode { get; set; }

    public int? LinkedReturnId { get; set; }
    [MaxLength(100)]
    public string? RefundAttemptBy { get; set; }
    public DateTimeOffset? RefundLeaseUntil { get; set; }
    public DateTimeOffset? RefundCompletedUtc { get; set; }
    [MaxLength(100)]
    public string? ResolvedBy { get; set; }

    public int Version { get; set; }

    [NotMapped]
    public List<OnlineOrderItem> Lines => JsonSerializer.Deserialize<List<OnlineOrderItem>>(ItemsJson) ?? [];
}

/// <summary>One ordered line as quoted to the buyer; stored inside ItemsJson.</summary>
public record OnlineOrderItem(int ProductId, string Name, int Quantity, decimal UnitPrice);

/// <summary>One status change of an order; stored inside HistoryJson.</summary>
public record OnlineOrderEvent(OnlineOrderStatus Status, DateTimeOffset At);
