/*
 * Converts between the web layer's DTOs, the domain entities and the domain models, using static
 * extension methods that keep no state and build a new target object on each call. Request DTOs
 * become entities for simple creates, or create models for service operations, while entities and
 * query or report models become response DTOs. Enums cross the boundary as integers: incoming
 * numbers are cast to domain enums and outgoing enums are cast back to int. Missing request
 * collections become empty lists. Values the mapping cannot know, such as branch stock or the
 * current time, come in as extra parameters.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Dtos.Security;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Inventory;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.Application.Mappings;

/// <summary>
/// Overloads share the names ToEntity, ToModel, ToDto and ToResponseDto, and C# picks one by the
/// receiver's static type, so adding a mapping for a new type will not clash with these.
/// </summary>
public static class MappingExtensions
{
    // ================================
    // Inventory
    // ================================

    public static Product ToEntity(this ProductRequestDto dto) => new()
    {
        Name = dto.Name,
        Barcode = dto.Barcode,
        Price = dto.Price,
        PurchasePrice = dto.PurchasePrice,
        CategoryId = dto.CategoryId,
        Description = dto.Description,
        TaxExempt = dto.TaxExempt,
        MinStock = dto.MinStock
    };

    /// <summary>
    /// Copies the same fields as the request overload and sets no Id, so the result carries the
    /// default Id; matching it to a stored product is left to the caller.
    /// </summary>
    public static Product ToEntity(this ProductUpdateDto dto) => new()
    {
        Name = dto.Name,
        Barcode = dto.Barcode,
        Price = dto.Price,
        PurchasePrice = dto.PurchasePrice,
        CategoryId = dto.CategoryId,
        Description = dto.Description,
        TaxExempt = dto.TaxExempt,
        MinStock = dto.MinStock
    };

    /// <summary>
    /// CategoryTitle is null whenever the Category navigation was not loaded, so callers that need
    /// the title must load it first. ImageVersion is derived from the image timestamp instead of
    /// being copied.
    /// </summary>
    public static ProductDetailDto ToDetailDto(this Product entity) => new()
    {
        Id = entity.Id,
        Name = entity.Name,
        Barcode = entity.Barcode,
        Price = entity.Price,
        PurchasePrice = entity.PurchasePrice,
        CategoryId = entity.CategoryId,
        CategoryTitle = entity.Category?.Title,
        Description = entity.Description,
        TaxExempt = entity.TaxExempt,
        MinStock = entity.MinStock,
        ImageVersion = ImageRules.Version(entity.ImageUpdatedAtUtc)
    };

    /// <summary>
    /// InventoryCount comes from the branchStock argument rather than from the entity, so the same
    /// product maps to different counts per branch. PurchasePrice and Description are left out of
    /// this list-style result.
    /// </summary>
    public static ProductResponseDto ToDto(this Product entity, int branchStock) => new()
    {
        Id = entity.Id,
        Name = entity.Name,
        Barcode = entity.Barcode,
        Price = entity.Price,
        InventoryCount = branchStock,
        CategoryTitle = entity.Category?.Title,
        TaxExempt = entity.TaxExempt,
        MinStock = entity.MinStock,
        ImageVersion = ImageRules.Version(entity.ImageUpdatedAtUtc)
    };

    // ================================
    // Category
    // ================================

    public static Category ToEntity(this CategoryRequestDto dto) => new()
    {
        Title = dto.Title,
        Description = dto.Description,
        ParentId = dto.ParentId
    };

    // ================================
    // Sales
    // ================================

    // ---- Customer

    public static Customer ToEntity(this CustomerRequestDto dto) => new()
    {
        FullName = string.IsNullOrWhiteSpace(dto.FullName) ? "مشتری نقدی" : dto.FullName,
        Mobile = dto.Mobile,
        NationalId = dto.NationalId,
        Address = dto.Address
    };

    /// <summary>
    /// Straight copy, including the IsActive and IsDefault flags, which no request mapping in this
    /// class sets.
    /// </summary>
    public static CustomerResponseDto ToResponseDto(this Customer entity) => new()
    {
        Id = entity.Id,
        FullName = entity.FullName,
        Mobile = entity.Mobile,
        NationalId = entity.NationalId,
        Address = entity.Address,
        IsActive = entity.IsActive,
        IsDefault = entity.IsDefault
    };

    /// <summary>
    /// The integer method is cast straight to PaymentMethod. C# does no range check on enum casts,
    /// so a number with no named member passes through as an unnamed enum value.
    /// </summary>
    public static CustomerTransactionCreateModel ToModel(this CustomerTransactionRequestDto dto) => new()
    {
        Method = (PaymentMethod)dto.Method,
        Amount = dto.Amount,
        Reference = dto.Reference,
        BankName = dto.BankName,
        DueDate = dto.DueDate,
        Note = dto.Note
    };

    /// <summary>
    /// Field-for-field copy of an already computed balance; nothing is recalculated here.
    /// </summary>
    public static CustomerBalanceDto ToDto(this CustomerBalanceModel model) => new()
    {
        CustomerId = model.CustomerId,
        FullName = model.FullName,
        Mobile = model.Mobile,
        Balance = model.Balance
    };

    /// <summary>
    /// Entries are projected in their existing order and materialised with ToList. Entries must not
    /// be null, because Select throws ArgumentNullException on a null source. Type becomes an int,
    /// and a missing Method stays null instead of becoming zero, so cash-less rows remain
    /// distinguishable.
    /// </summary>
    public static CustomerAccountDto ToDto(this CustomerAccountModel model) => new()
    {
        CustomerId = model.CustomerId,
        FullName = model.FullName,
        Mobile = model.Mobile,
        Balance = model.Balance,
        Entries = model.Entries.Select(e => new CustomerAccountEntryDto
        {
            Date = e.Date,
            Type = (int)e.Type,
            DocumentNo = e.DocumentNo,
            InvoiceId = e.InvoiceId,
            TransactionId = e.TransactionId,
            Method = e.Method.HasValue ? (int)e.Method.Value : null,
            Reference = e.Reference,
            Note = e.Note,
            Debit = e.Debit,
            Credit = e.Credit,
            Balance = e.Balance
        }).ToList()
    };

    /// <summary>
    /// Both supplier-side and customer-side fields are copied as given, so whichever side does not
    /// apply to a cheque keeps whatever the model holds. Source, Direction and Status leave as
    /// ints.
    /// </summary>
    public static ChequeDto ToDto(this ChequeModel model) => new()
    {
        Source = (int)model.Source,
        Direction = (int)model.Direction,
        Id = model.Id,
        SupplierId = model.SupplierId,
        SupplierName = model.SupplierName,
        PurchaseId = model.PurchaseId,
        CustomerId = model.CustomerId,
        CustomerName = model.CustomerName,
        HasAccount = model.HasAccount,
        DocumentNo = model.DocumentNo,
        InvoiceId = model.InvoiceId,
        BranchId = model.BranchId,
        Amount = model.Amount,
        Reference = model.Reference,
        BankName = model.BankName,
        DueDate = model.DueDate,
        Status = (int)model.Status,
        StatusAt = model.StatusAt,
        ReceivedAt = model.ReceivedAt
    };

    // ---- Invoice

    public static InvoiceCreateModel ToModel(this InvoiceCreateRequestDto dto) => new()
    {
        ClientInvoiceId = dto.ClientInvoiceId,
        CustomerId = dto.CustomerId,
        SellerId = dto.SellerId,
        BranchId = dto.BranchId,
        Discount = dto.Discount,
        Items = dto.Items?.Select(i => i.ToModel()).ToList() ?? new List<InvoiceItemCreateModel>(),
        Payments = dto.Payments.ToModel()
    };

    /// <summary>
    /// Called once per item by the invoice mapping above. That mapping turns a null Items list into
    /// an empty list before this method is reached, so it never receives a missing collection.
    /// </summary>
    public static InvoiceItemCreateModel ToModel(this InvoiceItemRequestDto dto) => new()
    {
        ProductId = dto.ProductId,
        Qty = dto.Qty,
        Discount = dto.Discount
    };

    /// <summary>
    /// Written as an extension on a nullable list, so the invoice mapping can call
    /// dto.Payments.ToModel() even when Payments is null. The null receiver reaches this body, and
    /// the ?? returns an empty list instead of throwing.
    /// </summary>
    public static List<InvoicePaymentCreateModel> ToModel(this List<InvoicePaymentDto>? payments)
        => payments?.Select(p => new InvoicePaymentCreateModel
        {
            Method = (PaymentMethod)p.Method,
            Amount = p.Amount,
            Reference = p.Reference,
            BankName = p.BankName,
            DueDate = p.DueDate
        }).ToList() ?? new List<InvoicePaymentCreateModel>();

    // ---- SaleReturn

    public static SaleReturnCreateModel ToModel(this SaleReturnRequestDto dto) => new()
    {
        Reason = dto.Reason,
        RefundMethod = dto.RefundMethod.HasValue ? (PaymentMethod)dto.RefundMethod.Value : null,
        Items = dto.Items?.Select(i => new SaleReturnItemCreateModel
        {
            InvoiceItemId = i.InvoiceItemId,
            Qty = i.Qty
        }).ToList() ?? new List<SaleReturnItemCreateModel>()
    };

    // ================================
    // Inventory Stock Adjust
    // ================================

    public static InventoryAdjustItemModel ToModel(this InventoryAdjustRequestDto dto) => new()
    {
        ProductId = dto.ProductId,
        Qty = dto.Qty,
        Reason = (Domain.Entities.Inventory.InventoryTransactionReason)dto.Reason,
        RefId = dto.RefId,
        PurchasePrice = dto.PurchasePrice
    };

    /// <summary>
    /// A null Items list is swapped for an empty one before Select, so a transfer with no lines
    /// maps to an empty item list. The two branch ids are copied without being compared.
    /// </summary>
    public static StockTransferModel ToModel(this StockTransferRequestDto dto) => new()
    {
        FromBranchId = dto.FromBranchId,
        ToBranchId = dto.ToBranchId,
        Items = (dto.Items ?? new List<StockTransferItemDto>()).Select(i => new StockTransferItemModel
        {
            ProductId = i.ProductId,
            Qty = i.Qty
        }).ToList()
    };

    // ================================
    // Reports
    // ================================

    public static SalesSummaryDto ToDto(this SalesSummaryModel model) => new()
    {
        From = model.From,
        To = model.To,
        TotalInvoices = model.TotalInvoices,
        TotalItemsQty = model.TotalItemsQty,
        TotalGross = model.TotalGross,
        TotalReturns = model.TotalReturns,
        TotalReturnedQty = model.TotalReturnedQty,
        TotalDiscount = model.TotalDiscount,
        TotalTax = model.TotalTax,
        TotalDuty = model.TotalDuty,
        TotalNet = model.TotalNet,
        PaymentTotals = model.PaymentTotals.Select(p => new PaymentMethodTotalDto
        {
            Method = p.Method,
            Received = p.Received,
            Refunded = p.Refunded,
            Net = p.Net
        }).ToList(),
        AccountTotals = model.AccountTotals.Select(a => new AccountMethodTotalDto
        {
            Method = a.Method,
            Received = a.Received,
            Paid = a.Paid,
            Net = a.Net
        }).ToList()
    };

    /// <summary>
    /// Copies sold, returned and net quantities exactly as computed by the report query. NetQty is
    /// not derived here.
    /// </summary>
    public static TopSaleProductDto ToDto(this TopSaleProductModel model) => new()
    {
        ProductId = model.ProductId,
        ProductName = model.ProductName,
        QtySold = model.QtySold,
        GrossSales = model.GrossSales,
        NetSales = model.NetSales,
        QtyReturned = model.QtyReturned,
        NetQty = model.NetQty
    };

    /// <summary>
    /// One row per day. Profit and Cost are taken from the model as they are, not recomputed from
    /// Net.
    /// </summary>
    public static DailySalesRowDto ToDto(this DailySalesRowModel m) => new()
    {
        Day = m.Day,
        Invoices = m.Invoices,
        ItemsQty = m.ItemsQty,
        Gross = m.Gross,
        Discount = m.Discount,
        Returns = m.Returns,
        Net = m.Net,
        Cost = m.Cost,
        Profit = m.Profit
    };

    /// <summary>
    /// Only Items is projected element by element, while every total, including
    /// ProfitAfterInvoiceDiscount, is copied unchanged. If the item list is filtered elsewhere,
    /// these totals will not follow. Items must be non-null for Select.
    /// </summary>
    public static ProductProfitReportDto ToDto(this ProductProfitReportModel m) => new()
    {
        From = m.From,
        To = m.To,
        TotalProducts = m.TotalProducts,
        Items = m.Items.Select(x => new ProductProfitDto
        {
            ProductId = x.ProductId,
            ProductName = x.ProductName,
            Barcode = x.Barcode,
            QtySold = x.QtySold,
            QtyReturned = x.QtyReturned,
            Sales = x.Sales,
            Cost = x.Cost,
            Profit = x.Profit,
            MarginPercent = x.MarginPercent
        }).ToList(),
        TotalSales = m.TotalSales,
        TotalCost = m.TotalCost,
        TotalProfit = m.TotalProfit,
        InvoiceDiscount = m.InvoiceDiscount,
        ProfitAfterInvoiceDiscount = m.ProfitAfterInvoiceDiscount
    };

    /// <summary>
    /// Both MinStock and OwnMinStock are carried over, together with the report-wide Threshold, so
    /// the client can tell which minimum applied. Shortage is passed through, not computed.
    /// </summary>
    public static LowStockReportDto ToDto(this LowStockReportModel m) => new()
    {
        BranchId = m.BranchId,
        BranchName = m.BranchName,
        Threshold = m.Threshold,
        Items = m.Items.Select(x => new LowStockItemDto
        {
            ProductId = x.ProductId,
            ProductName = x.ProductName,
            Barcode = x.Barcode,
            CategoryTitle = x.CategoryTitle,
            Qty = x.Qty,
            MinStock = x.MinStock,
            OwnMinStock = x.OwnMinStock,
            Shortage = x.Shortage,
            PurchasePrice = x.PurchasePrice
        }).ToList()
    };

    /// <summary>
    /// Header totals only. Purchased products come through the separate TopPurchasedProduct mapping
    /// below.
    /// </summary>
    public static PurchaseSummaryDto ToDto(this PurchaseSummaryModel model) => new()
    {
        From = model.From,
        To = model.To,
        TotalReceipts = model.TotalReceipts,
        TotalItemsQty = model.TotalItemsQty,
        TotalGross = model.TotalGross
    };

    /// <summary>
    /// Three-field copy with no derived values.
    /// </summary>
    public static TopPurchasedProductDto ToDto(this TopPurchasedProductModel model) => new()
    {
        ProductId = model.ProductId,
        ProductName = model.ProductName,
        QtyPurchased = model.QtyPurchased
    };

    /// <summary>
    /// Passes the three finance figures through unchanged.
    /// </summary>
    public static FinanceReportResponseDto ToDto(this FinanceReportModel model) => new()
    {
        GrossProfit = model.GrossProfit,
        NetProfit = model.NetProfit,
        CurrentStockValue = model.CurrentStockValue
    };

    // ================================
    // Security
    // ================================

    public static User ToEntity(this UserCreateRequestDto dto) => new()
    {
        UserName = dto.UserName,
        DisplayName = dto.DisplayName,
        IsActive = dto.IsActive,
        SellerId = dto.SellerId,
        BranchId = dto.BranchId
    };

    /// <summary>
    /// Lockout is judged against the caller's utcNow instead of reading the clock, which keeps the
    /// result repeatable for a given time. Example: with a lockout ending at 10:00 and utcNow at
    /// 09:59, IsLockedOut is true. At exactly 10:00 it is false, because the test is strictly
    /// greater.
    /// </summary>
    public static UserResponseDto ToDto(this UserListItemModel m, DateTime utcNow)
    {
        // SpecifyKind only relabels the Kind as Utc and leaves the clock value unchanged. DateTime
        // comparison ignores Kind, so this step matters for the returned LockoutEndUtc, which is
        // then treated as UTC when serialised.
        DateTime? lockoutEnd = m.LockoutEndUtc.HasValue
            ? DateTime.SpecifyKind(m.LockoutEndUtc.Value, DateTimeKind.Utc)
            : null;

        // Roles is assigned by reference, so the DTO and the model share one collection.
        return new UserResponseDto
        {
            Id = m.Id,
            UserName = m.UserName,
            DisplayName = m.DisplayName,
            IsActive = m.IsActive,
            MustChangePassword = m.MustChangePassword,
            IsLockedOut = lockoutEnd.HasValue && lockoutEnd.Value > utcNow,
            LockoutEndUtc = lockoutEnd,
            SellerId = m.SellerId,
            BranchId = m.BranchId,
            SellerName = m.SellerName,
            BranchName = m.BranchName,
            Roles = m.Roles
        };
    }

    /// <summary>
    /// Only Id and Name are exposed for a role.
    /// </summary>
    public static RoleResponseDto ToDto(this Role r) => new() { Id = r.Id, Name = r.Name };


    // ================================
    // Seller / Branch
    // ================================

    public static Seller ToEntity(this SellerRequestDto dto) => new()
    {
        Name = dto.Name,
        IsActive = dto.IsActive
    };

    /// <summary>
    /// Exposes TaxPercent, DutyPercent and CashierMaxDiscountPercent, which the SellerRequestDto
    /// mapping above never sets, so a newly mapped seller keeps the defaults for these.
    /// </summary>
    public static SellerResponseDto ToResponseDto(this Seller entity) => new()
    {
        Id = entity.Id,
        Name = entity.Name,
        IsActive = entity.IsActive,
        TaxPercent = entity.TaxPercent,
        DutyPercent = entity.DutyPercent,
        CashierMaxDiscountPercent = entity.CashierMaxDiscountPercent
    };

    /// <summary>
    /// Copies the owning SellerId without checking that the seller exists or is active.
    /// </summary>
    public static Branch ToEntity(this BranchRequestDto dto) => new()
    {
        SellerId = dto.SellerId,
        Name = dto.Name,
        Address = dto.Address,
        IsActive = dto.IsActive
    };

    /// <summary>
    /// SellerName is null when the Seller navigation was not loaded, even though SellerId is always
    /// copied.
    /// </summary>
    public static BranchResponseDto ToResponseDto(this Branch entity) => new()
    {
        Id = entity.Id,
        SellerId = entity.SellerId,
        SellerName = entity.Seller?.Name,
        Name = entity.Name,
        Address = entity.Address,
        IsActive = entity.IsActive
    };
}
