/*
 * Subscription phases from Active through Ending and Grace to Expired, numbered 1 to 4.
 */
namespace ElsaNix.Web.Domain.Licensing;

public enum SubscriptionPhase { Active = 1, Ending = 2, Grace = 3, Expired = 4 }
