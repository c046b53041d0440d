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

/// <summary>Which alert kinds a seller shows, and how many days ahead a cheque is announced. The defaults are the seller's.</summary>
public sealed class AlertSettings
{
    public bool ChequesEnabled { get; set; } = true;

    public int ChequeDays { get; set; } = 3;

    public bool LowStockEnabled { get; set; } = true;

    public bool BackupEnabled { get; set; } = true;
}

/// <summary>Which alert kinds one user may see, as their policies decide.</summary>
public sealed class AlertAccess
{
    public bool ReceivedCheques { get; init; }

    public bool PaidCheques { get; init; }

    public bool LowStock { get; init; }

    public bool Backup { get; init; }

    public bool Subscription { get; init; }
}

/// <summary>
/// One line of the bell. The key names the alert and its state, so an alert marked seen comes back
/// when its state changes. The other fields are filled as the kind has them.
/// </summary>
public sealed class AlertItem
{
    public string Key { get; init; } = string.Empty;

    public AlertType Type { get; init; }

    /// <summary>The state within the kind, e.g. overdue, late, expired.</summary>
    public string Code { get; init; } = string.Empty;

    public AlertSeverity Severity { get; init; }

    public string Title { get; init; } = string.Empty;

    /// <summary>The cheque's source number (1 to 4), as the cheque routes take it.</summary>
    public int? ChequeSource { get; init; }

    public int? ChequeId { get; init; }

    public DateTime? DueDate { get; init; }

    public int? DaysLeft { get; init; }

    public decimal? Amount { get; init; }

    public string? PartyName { get; init; }

    public string? Reference { get; init; }

    public int? BranchId { get; init; }

    public string? BranchName { get; init; }

    public int? Count { get; init; }

    public IReadOnlyList<string>? Names { get; init; }

    public DateTime? AtUtc { get; init; }

    public bool Seen { get; set; }
}

/// <summary>The products of one branch at or below their minimum stock.</summary>
public sealed record LowStockBranch(int BranchId, string BranchName, IReadOnlyList<(int ProductId, string ProductName)> Products);
