namespace ElsaNix.Web.Domain.Alerts;

/// <summary>
/// Values start at 1, so default(AlertType) is 0 and names no alert type.
/// </summary>
public enum AlertType
{
    Cheque = 1,
    LowStock = 2,
    Backup = 3,
    Subscription = 4
}

public enum AlertSeverity
{
    Warning = 1,
    Danger = 2
}
