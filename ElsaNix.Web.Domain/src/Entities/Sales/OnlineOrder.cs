/*
 * Status and delivery choices of an online order. Unlike most enums here, both start at 0, so a
 * default value reads as Requested or Pickup rather than as an undefined number.
 */
namespace ElsaNix.Web.Domain.Entities.Sales;

public enum OnlineOrderStatus
{
    Requested = 0,
    Reserved = 1,
    Paid = 2,
    Shipped = 3,
    Delivered = 4,
    Cancelled = 5,
    Expired = 6,
    Refunded = 7,
    // Payment states of the gateway workflow (OnlineOrderWorkflow).
    PaidUnverified = 8,
    PaymentMismatch = 9,
    RefundPending = 10,
    Resolved = 11
}

public enum OnlineOrderDelivery
{
    Pickup = 0,
    Courier = 1,
    FixedRate = 2
}
