/*
 * Extension methods that convert purchasing data between API DTOs and domain entities or models.
 * Supplier requests become Supplier entities, and supplier list and account models become DTOs.
 * Purchase and purchase-return requests become create models, and a PurchaseInvoice with its
 * items, returns and payments becomes a response DTO. Enums cross the boundary as ints, cast in
 * both directions. On requests, null item, payment and return-item lists become empty lists.
 */
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Models.Purchasing;
using ElsaNix.Web.Domain.Models.Sales;

namespace ElsaNix.Web.Application.Mappings;

public static class PurchasingMappings
{
    /// <summary>
    /// Id is left at its default, and only the editable supplier fields are copied.
    /// </summary>
    public static Supplier ToEntity(this SupplierRequestDto dto) => new()
    {
        Name = dto.Name,
        Mobile = dto.Mobile,
        NationalId = dto.NationalId,
        Address = dto.Address,
        Note = dto.Note,
        IsActive = dto.IsActive
    };

    /// <summary>
    /// Balance is taken from the list model alongside the supplier, not from the Supplier entity.
    /// </summary>
    public static SupplierResponseDto ToDto(this SupplierListItemModel model) => new()
    {
        Id = model.Supplier.Id,
        Name = model.Supplier.Name,
        Mobile = model.Supplier.Mobile,
        NationalId = model.Supplier.NationalId,
        Address = model.Supplier.Address,
        Note = model.Supplier.Note,
        IsActive = model.Supplier.IsActive,
        Balance = model.Balance
    };

    public static SupplierAccountDto ToDto(this SupplierAccountModel model) => new()
    {
        SupplierId = model.SupplierId,
        Name = model.Name,
        Mobile = model.Mobile,
        Balance = model.Balance,
        Entries = model.Entries.Select(e => new SupplierAccountEntryDto
        {
            Date = e.Date,
            Type = (int)e.Type,
            DocumentNo = e.DocumentNo,
            PurchaseId = e.PurchaseId,
            TransactionId = e.TransactionId,
            Method = e.Method.HasValue ? (int)e.Method.Value : null,
            Reference = e.Reference,
            Note = e.Note,
            Debit = e.Debit,
            Credit = e.Credit,
            Balance = e.Balance
        }).ToList()
    };

    public static PurchaseCreateModel ToModel(this PurchaseCreateRequestDto dto) => new()
    {
        SupplierId = dto.SupplierId,
        SupplierInvoiceNo = dto.SupplierInvoiceNo,
        InvoiceDate = dto.InvoiceDate,
        Discount = dto.Discount,
        TaxAmount = dto.TaxAmount,
        Note = dto.Note,
        Items = (dto.Items ?? []).Select(i => new PurchaseItemCreateModel
        {
            ProductId = i.ProductId,
            Qty = i.Qty,
            UnitPrice = i.UnitPrice
        }).ToList(),
        Payments = (dto.Payments ?? []).Select(p => new InvoicePaymentCreateModel
        {
            Method = (Domain.Entities.Sales.PaymentMethod)p.Method,
            Amount = p.Amount,
            Reference = p.Reference,
            BankName = p.BankName,
            DueDate = p.DueDate
        }).ToList()
    };

    public static PurchaseReturnCreateModel ToModel(this PurchaseReturnRequestDto dto) => new()
    {
        Reason = dto.Reason,
        RefundMethod = dto.RefundMethod.HasValue
            ? (Domain.Entities.Sales.PaymentMethod)dto.RefundMethod.Value
            : null,
        Items = (dto.Items ?? []).Select(i => new PurchaseReturnItemCreateModel
        {
            PurchaseInvoiceItemId = i.PurchaseInvoiceItemId,
            Qty = i.Qty
        }).ToList()
    };

    public static PurchaseResponseDto ToDto(this PurchaseInvoice p) => new()
    {
        Id = p.Id,
        PurchaseNo = p.PurchaseNo,
        SupplierId = p.SupplierId,
        SupplierName = p.Supplier?.Name ?? "",
        SupplierInvoiceNo = p.SupplierInvoiceNo,
        InvoiceDate = p.InvoiceDate,
        SellerId = p.SellerId,
        BranchId = p.BranchId,
        SubTotal = p.SubTotal,
        Discount = p.Discount,
        TaxAmount = p.TaxAmount,
        Payable = p.Payable,
        ReturnedAmount = p.ReturnedAmount,
        Note = p.Note,
        CreatedAt = p.CreatedAt,
        Items = p.Items.OrderBy(i => i.Id).Select(i => new PurchaseItemResponseDto
        {
            Id = i.Id,
            ProductId = i.ProductId,
            ProductName = i.Product?.Name ?? "",
            Barcode = i.Product?.Barcode,
            Qty = i.Qty,
            UnitPrice = i.UnitPrice,
            LineTotal = i.LineTotal,
            UnitCost = i.UnitCost,
            ReturnedQty = p.Returns.SelectMany(r => r.Items)
                .Where(ri => ri.PurchaseInvoiceItemId == i.Id).Sum(ri => ri.Qty)
        }).ToList(),
        Returns = p.Returns.OrderBy(r => r.Id).Select(r => new PurchaseReturnResponseDto
        {
            Id = r.Id,
            ReturnNo = r.ReturnNo,
            Reason = r.Reason,
            Amount = r.Amount,
            RefundMethod = (int)r.RefundMethod,
            CreatedAt = r.CreatedAt,
            Items = r.Items.OrderBy(ri => ri.Id).Select(ri => new PurchaseReturnItemResponseDto
            {
                PurchaseInvoiceItemId = ri.PurchaseInvoiceItemId,
                ProductId = ri.ProductId,
                Qty = ri.Qty,
                Amount = ri.Amount
            }).ToList()
        }).ToList(),
        Payments = p.Payments.OrderBy(x => x.Id).Select(x => new InvoicePaymentDto
        {
            Method = (int)x.Method,
            Amount = x.Amount,
            Reference = x.Reference,
            BankName = x.BankName,
            DueDate = x.DueDate,
            ChequeStatus = x.ChequeStatus.HasValue ? (int?)x.ChequeStatus.Value : null
        }).ToList()
    };
}
