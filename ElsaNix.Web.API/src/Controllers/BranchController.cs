/*
 * Exposes branch endpoints under api/Org/Branch, guarded by the RequireAdmin policy: list by
 * seller, add, edit, activate or deactivate, and delete. Each action reads UserName and IP from
 * HttpContext.Items, logs the request, awaits one IBranchFacade call and returns an ApiResponse
 * carrying the code from PublicMethods.GetResponseCode200. List and add return the facade's
 * result. Update, status change and delete await calls that yield no value, so they return the
 * route id or the literal "OK" instead.
 */
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Common.Public;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers;

/// <summary>
/// Both the Settings feature and the admin policy apply to every action. Add also requires
/// MultiBranch.
/// </summary>
[Route("api/Org/Branch")]
[ApiController]
[RequiresFeature(Domain.Licensing.Feature.Settings)]
[Authorize(Policy = "RequireAdmin")]
public class BranchController : ControllerBase
{
    private readonly IBranchFacade _facade;

    public BranchController(IBranchFacade facade, IHttpContextAccessor http)
    {
        _facade = facade;
    }


    /// <summary>
    /// Because of the :int constraint, a non-numeric segment such as by-seller/abc does not match
    /// this action, so sellerId is always a parsed integer here.
    /// </summary>
    [HttpGet("by-seller/{sellerId:int}")]
    [SwaggerOperation(Summary = "لیست شعبه‌های یک فروشنده")]
    public async Task<IActionResult> GetBySeller([FromRoute] int sellerId, CancellationToken ct)
    {
        var userName = HttpContext.Items["UserName"]?.ToString();
        var ip = HttpContext.Items["IP"]?.ToString();
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Request")
            .Information("[Branch.GetBySeller] sellerId={SellerId}", sellerId);

        var result = await _facade.GetBySellerAsync(sellerId, ct);

        var response = new ApiResponse<List<BranchResponseDto>>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage(result),
            Result = PublicMethods.GetSafeResult(result)
        };
        // The {@Response} placeholder destructures the whole response, so every branch in the
        // returned list is written into this log entry.
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Info")
            .Information("[Branch.GetBySeller] Output: {@Response}", response);

        return Ok(response);
    }

    /// <summary>
    /// The class-level Settings check still applies, so the license must include both Settings and
    /// MultiBranch.
    /// </summary>
    [HttpPost("add")]
    [RequiresFeature(Domain.Licensing.Feature.MultiBranch)]
    [SwaggerOperation(Summary = "افزودن شعبه")]
    public async Task<IActionResult> Add([FromBody] BranchRequestDto dto, CancellationToken ct)
    {
        var userName = HttpContext.Items["UserName"]?.ToString();
        var ip = HttpContext.Items["IP"]?.ToString();
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Request")
            .Information("[Branch.Add] Input: {@Dto}", dto);

        // The int from CreateAsync goes straight into Result, without GetSafeResult, and is also
        // what GetResponseMessage receives.
        var result = await _facade.CreateAsync(dto, ct);

        var response = new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage(result),
            Result = result
        };
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Info")
            .Information("[Branch.Add] Output: {@Response}", response);

        return Ok(response);
    }

    /// <summary>
    /// The branch to edit comes from the route id, and the body only supplies new values. Only
    /// dto.Name is logged, not the whole dto.
    /// </summary>
    [HttpPut("{id:int}")]
    [SwaggerOperation(Summary = "ویرایش نام و آدرس شعبه (فروشنده و وضعیت تغییر نمی‌کنند)")]
    public async Task<IActionResult> Update([FromRoute] int id, [FromBody] BranchUpdateRequestDto dto, CancellationToken ct)
    {
        var userName = HttpContext.Items["UserName"]?.ToString();
        var ip = HttpContext.Items["IP"]?.ToString();
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Request")
            .Information("[Branch.Update] id={Id}, name={Name}", id, dto.Name);

        // UpdateAsync is awaited without a result, so the response echoes the route id as Result
        // with a fixed message.
        await _facade.UpdateAsync(id, dto, ct);

        return Ok(new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "شعبه ویرایش شد",
            Result = id
        });
    }

    /// <summary>
    /// The isActive value is read from the query string, so PATCH
    /// api/Org/Branch/5/status?isActive=false calls UpdateStatusAsync(5, false).
    /// </summary>
    [HttpPatch("{id:int}/status")]
    [SwaggerOperation(Summary = "تغییر وضعیت شعبه")]
    public async Task<IActionResult> UpdateStatus([FromRoute] int id, [FromQuery] bool isActive, CancellationToken ct)
    {
        var userName = HttpContext.Items["UserName"]?.ToString();
        var ip = HttpContext.Items["IP"]?.ToString();
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Request")
            .Information("[Branch.UpdateStatus] id={Id}, isActive={IsActive}", id, isActive);

        await _facade.UpdateStatusAsync(id, isActive, ct);

        // With no value coming back from the facade, the literal "OK" is both the Result and the
        // input to GetResponseMessage.
        var response = new ApiResponse<string>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage("OK"),
            Result = "OK"
        };
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Info")
            .Information("[Branch.UpdateStatus] Output: {@Response}", response);

        return Ok(response);
    }

    /// <summary>
    /// The id binds from the route by name even without [FromRoute], and the :int constraint again
    /// keeps non-numeric segments from reaching the action.
    /// </summary>
    [HttpDelete("{id:int}")]
    [SwaggerOperation(Summary = "حذف شعبه (حذف نرم؛ فقط شعبه‌ی بدون کاربر و نه آخرین شعبه‌ی فروشنده)")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        var userName = HttpContext.Items["UserName"]?.ToString();
        var ip = HttpContext.Items["IP"]?.ToString();
        // This action logs under the [DeleteBranch] tag rather than the [Branch.*] prefix the
        // other actions use, which matters when filtering logs by tag.
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Request")
            .Information("[DeleteBranch] Input: {Id}", id);

        // If DeleteAsync throws, the exception leaves the action and neither the response nor the
        // output log below is produced.
        await _facade.DeleteAsync(id, cancellationToken);

        var result = new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "شعبه حذف شد",
            Result = id
        };
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Info")
            .Information("[DeleteBranch] Output: {@Response}", result);

        return Ok(result);
    }
}
