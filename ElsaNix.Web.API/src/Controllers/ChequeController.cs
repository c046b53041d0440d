/*
 * Lists cheques and records their collection or return. Each request goes to IChequeFacade
 * together with a scope that ScopeHelper.BuildScope builds from the current User. GetAll forwards
 * the optional status and direction filters unchanged. SetStatus validates the source number, logs
 * the change, delegates to the facade and picks its reply message from dto.Status.
 */
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers;

/// <summary>
/// گزارش چک‌های فاکتورها و چک‌های دریافتی مرتبط با حساب طرف‌حساب - شعبه‌محور
/// </summary>
[Route("api/Cheque")]
[ApiController]
[RequiresFeature(Domain.Licensing.Feature.Sales)]
[Authorize(Policy = "BranchScoped")]
[Authorize(Policy = "ManageCustomerAccounts")]
public class ChequeController : ControllerBase
{
    private readonly IChequeFacade _facade;

    public ChequeController(IChequeFacade facade)
    {
        _facade = facade;
    }

    /// <summary>
    /// فهرست چک‌ها (status: ۱ در انتظار، ۲ وصول‌شده، ۳ برگشتی؛ direction: ۱ دریافتی، ۲ پرداختی؛ خالی = همه)
    /// </summary>
    [HttpGet]
    [SwaggerOperation(Summary = "لیست چک‌ها (status: ۱ در انتظار، ۲ وصول‌شده، ۳ برگشتی؛ direction: ۱ دریافتی، ۲ پرداختی؛ خالی = همه)")]
    public async Task<IActionResult> GetAll([FromQuery] int? status, [FromQuery] int? direction, CancellationToken ct)
    {
        // Because status and direction are nullable, omitted query values reach the facade as
        // null, and the scope is rebuilt from the current User on every call.
        var result = await _facade.GetChequesAsync(status, direction, ScopeHelper.BuildScope(User), ct);
        return Ok(new ApiResponse<List<ChequeDto>>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage(result),
            Result = result
        });
    }

    /// <summary>
    /// وصول یا برگشت چک (source: ۱ چک فاکتور، ۲ چک دریافتی از حساب، ۳ چک فاکتور خرید، ۴ چک پرداختی به تأمین‌کننده؛ status: ۲ وصول، ۳ برگشت)
    /// </summary>
    [HttpPost("{source:int}/{id:int}/status")]
    [SwaggerOperation(Summary = "وصول یا برگشت چک (source: ۱ چک فاکتور، ۲ چک دریافتی از حساب، ۳ چک فاکتور خرید، ۴ چک پرداختی به تأمین‌کننده؛ status: ۲ وصول، ۳ برگشت)")]
    public async Task<IActionResult> SetStatus(int source, int id, ChequeStatusRequestDto dto, CancellationToken ct)
    {
        // Example: a source of 0 or 5 throws DomainValidationException before any logging, scope
        // building or facade call, while 1 to 4 continue.
        if (source is < 1 or > 4)
            throw new DomainValidationException("نوع چک نامعتبر است");
        // The dto has no binding attribute, but as a complex parameter on an [ApiController]
        // action it is bound from the request body.
        var userName = HttpContext.Items["UserName"]?.ToString();
        var ip = HttpContext.Items["IP"]?.ToString();
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Request")
            .Information("[ChequeStatus] Source={Source} Id={Id} Status={Status}", source, id, dto.Status);
        var scope = ScopeHelper.BuildScope(User);
        await _facade.SetChequeStatusAsync(source, id, dto, scope, ct);
        // The reply message depends only on dto.Status: 2 selects the collected text, and every
        // other value selects the returned text.
        return Ok(new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = dto.Status == 2 ? "چک وصول شد" : "برگشت چک ثبت شد",
            Result = id
        });
    }
}
