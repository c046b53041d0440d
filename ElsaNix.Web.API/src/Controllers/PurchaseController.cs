/*
 * Handles purchase invoices under api/Purchase: recording a purchase, recording a return against
 * one, and listing or reading purchases. Each action passes its input and a scope built from the
 * caller's claims to IPurchaseFacade, and wraps the result in ApiResponse with code 200. The class
 * needs the Purchases feature attribute and the BranchScoped policy. Writes add ManageInventory,
 * reads add ViewSuppliers, and the return action also carries the Returns feature attribute. The
 * two write actions log a Request event and an Info event tagged with UserName and IP from
 * HttpContext.Items.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
namespace ElsaNix.Web.API.Controllers;
[Route("api/Purchase")]
[ApiController]
[RequiresFeature(Feature.Purchases)]
[Authorize(Policy = "BranchScoped")]
public class PurchaseController : ControllerBase
{
    /// <summary>
    /// Set once in the constructor; every action delegates to it.
    /// </summary>
    IPurchaseFacade _facade;

    public PurchaseController(IPurchaseFacade facade)
    {
        _facade = facade;
    }

    /// <summary>
    /// The input log keeps only the supplier id, the supplier invoice number and the item count,
    /// not the whole DTO. A null Items list is logged as 0.
    /// </summary>
    [HttpPost("add")]
    [Authorize(Policy = "ManageInventory")]
    [SwaggerOperation(Summary = "ثبت فاکتور خرید: کالاها وارد موجودی شعبه می\u200Cشوند؛ پرداخت نقد/کارت/نسیه/چک (بدون پرداخت = همه نسیه)")]
    public async Task<IActionResult> Add(PurchaseCreateRequestDto dto, CancellationToken ct)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[PurchaseAdd] Supplier={SupplierId} No={No} Items={Count}", dto.SupplierId,
                                                     dto.SupplierInvoiceNo, dto.Items?.Count ?? 0);

        // The new purchase id is logged and returned as Result. A facade exception skips both.
        var id = await _facade.CreateAsync(dto, ScopeHelper.BuildScope(User), ct);

        //Loging Output
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                                        .Information("[PurchaseAdd] Output: {Id}", id);
        return Ok(new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "فاکتور خرید ثبت شد",
            Result = id
        });
    }

    /// <summary>
    /// id names the purchase being returned against, and dto carries the returned items and
    /// RefundMethod. The id of the return record, not the purchase id, is logged and sent back as
    /// Result.
    /// </summary>
    [HttpPost("{id:int}/return")]
    [RequiresFeature(Feature.Returns)]
    [Authorize(Policy = "ManageInventory")]
    [SwaggerOperation(Summary = "برگشت از خرید: کالاها از موجودی شعبه کم و مبلغشان از حساب تأمین\u200Cکننده کم می\u200Cشود (یا نقد/کارت پس گرفته می\u200Cشود)")]
    public async Task<IActionResult> Return(int id, PurchaseReturnRequestDto dto, CancellationToken ct)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[PurchaseReturn] Purchase={Id} Items={Count} Method={Method}", id,
                                                     dto.Items?.Count ?? 0, dto.RefundMethod);

        var returnId = await _facade.ReturnAsync(id, dto, ScopeHelper.BuildScope(User), ct);

        //Loging Output
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                                        .Information("[PurchaseReturn] Output: {Id}", returnId);
        return Ok(new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "برگشت از خرید ثبت شد",
            Result = returnId
        });
    }

    /// <summary>
    /// from and to are nullable and forwarded unchanged, so any defaulting of the date window
    /// happens in the facade. supplierId is forwarded as null when it is absent. This read writes
    /// no logs.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ViewSuppliers")]
    [SwaggerOperation(Summary = "لیست فاکتورهای خرید (from/to: تاریخ ثبت، روزهای محلی؛ پیش\u200Cفرض ۳۰ روز اخیر؛ supplierId اختیاری)")]
    public async Task<IActionResult> GetList([FromQuery] DateTime? from, [FromQuery] DateTime? to,
                                             [FromQuery] int? supplierId, CancellationToken ct)
    {
        var result = await _facade.GetListAsync(from, to, supplierId, ScopeHelper.BuildScope(User), ct);
        // The message is chosen from the result value by GetResponseMessage, and the code stays
        // 200 either way.
        return Ok(new ApiResponse<List<PurchaseResponseDto>>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage(result),
            Result = result
        });
    }

    [HttpGet("{id:int}")]
    [Authorize(Policy = "ViewSuppliers")]
    [SwaggerOperation(Summary = "جزئیات فاکتور خرید")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        // The lookup gets the caller's scope together with the id, and the message again depends
        // on what comes back.
        var result = await _facade.GetByIdAsync(id, ScopeHelper.BuildScope(User), ct);
        return Ok(new ApiResponse<PurchaseResponseDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage(result),
            Result = result
        });
    }
}
