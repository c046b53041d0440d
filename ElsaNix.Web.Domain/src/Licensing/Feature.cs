/*
 * Features a license plan can gate, numbered 1 to 17. default(Feature) is 0 and matches none of
 * them.
 */
namespace ElsaNix.Web.Domain.Licensing;

public enum Feature
{
    Sales = 1,
    Returns = 2,
    Catalog = 3,
    Inventory = 4,
    Purchases = 5,
    Customers = 6,
    Cheques = 7,
    BasicReports = 8,
    AdvancedReports = 9,
    Excel = 10,
    MultiBranch = 11,
    DetailedRoles = 12,
    AuditLog = 13,
    ScheduledBackup = 14,
    Notifications = 15,
    Settings = 16,
    TaxSystem = 17
}
