/*
 * Serves the point-of-sale endpoints under api/POS: one read of the sale-screen settings and one
 * post that records a sale. Each action hands its work to the injected IPOSFacade along with a
 * scope built from the caller's claims principal, and wraps the result in ApiResponse with code
 * 200. A call reaches an action only when the Sales feature attribute and both the BranchScoped
 * and Sell policies pass, because ASP.NET Core requires every stacked Authorize policy.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
namespace ElsaNix.Web.API.Controllers;
// صندوق فروشگاه: تنظیمات صفحه ی فروش و ثبت فاکتور فروش با یک درخواست
[Route("api/POS")]
[ApiController]
[RequiresFeature(Feature.Sales)]
[Authorize(Policy = "BranchScoped")]
[Authorize(Policy = "Sell")]
public class POSController : ControllerBase
{
    /// <summary>
    /// Set once in the constructor; both actions delegate their business work to it.
    /// </summary>
    IPOSFacade _facade;

    public POSController(IPOSFacade facade, IHttpContextAccessor http)
    {
        _facade = facade;
    }

    // نرخ مالیات و عوارض و سقف تخفیف کاربر برای صفحه ی فروش
    [HttpGet("settings")]
    [SwaggerOperation(Summary = "نرخ مالیات و عوارض و سقف تخفیف کاربر برای صفحه\u200Cی فروش")]
    public async Task<IActionResult> Settings(CancellationToken ct)
    {
        // The scope is rebuilt from User on each call, and the request supplies no other input
        // that selects the settings.
        var result = await _facade.GetSettingsAsync(ScopeHelper.BuildScope(User), ct);
        return Ok(new ApiResponse<PosSettingsResponseDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage(result),
            Result = result
        });
    }

    [HttpPost("sale")]
    [SwaggerOperation(Summary = "ثبت فروش سریع با بارکد")]
    public async Task<IActionResult> Sale(PosSaleRequestDto dto, CancellationToken ct)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        // Both values come from HttpContext.Items and are null when no earlier step in the
        // pipeline set that key; they only tag the two log events.
        string? ip = HttpContext.Items["IP"]?.ToString();

        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[POS.Sale] Input: {@Dto}", dto);

        // An exception from the facade propagates before the Info event is written, so a failed
        // sale leaves only the Request entry in the log.
        var id = await _facade.CreateSaleAsync(dto, ScopeHelper.BuildScope(User), ct);

        var resp = new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetInvoiceMessage(StatusCodes.Status200OK),
            Result = id
        };

        //Loging Output
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                                     .Information("[POS.Sale] Output: {@Response}", resp);

        return Ok(resp);
    }
}
