/*
 * Serves customer endpoints over HTTP. Record operations (list, create, edit, delete) go to
 * ICustomerFacade, and account operations (balances, statements, receipts, payments) go to
 * ICustomerAccountFacade. Each action calls one facade method and wraps its output in an
 * ApiResponse whose Code comes from GetResponseCode200, returned through Ok. Most actions first
 * read the user name and IP from HttpContext.Items and attach them to Serilog entries. The only
 * state is the two facades set in the constructor, so actions do not depend on one another or on
 * any call order.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers;

/// <summary>
/// Every action needs the Customers feature and the SellerScoped policy. An action's own Authorize
/// attributes add policies that must also pass; they never replace these.
/// </summary>
[Route("api/Customer")]
[ApiController]
[RequiresFeature(Feature.Customers)]
[Authorize(Policy = "SellerScoped")]
public class CustomerController : ControllerBase
{
    /// <summary>
    /// Backs the record actions: GetAll, Add, Update and Delete.
    /// </summary>
    private readonly ICustomerFacade _facade;
    /// <summary>
    /// Backs the account actions: GetBalances, GetAccount, Receive and Pay.
    /// </summary>
    private readonly ICustomerAccountFacade _accounts;

    public CustomerController(ICustomerFacade facade, ICustomerAccountFacade accounts, IHttpContextAccessor http)
    {
        _facade = facade;
        _accounts = accounts;
    }

    /// <summary>
    /// The response is always HTTP 200 with the same Code, even when no customers exist. Only the
    /// Message changes with the list contents.
    /// </summary>
    [HttpGet("all")]
    [Authorize(Policy = "ViewCustomers")]
    [SwaggerOperation(Summary = "لیست مشتری‌ها")]
    public async Task<IActionResult> GetAll(CancellationToken cancellationToken)
    {
        // Both values come from HttpContext.Items and are null when nothing stored them, so the
        // log entries then carry null user and IP.
        var UserName = HttpContext.Items["UserName"]?.ToString();
        var IP = HttpContext.Items["IP"]?.ToString();

        Serilog.Log.ForContext("UserName", UserName)
            .ForContext("IP", IP)
            .ForContext("MessageType", "Request")
            .Information("[GetAllCustomers] Called");

        // The list is built once here, so the Any check and the logged Count below read the same
        // rows rather than querying again.
        var customers = (await _facade.GetListAsync(cancellationToken)).Select(c => c.ToResponseDto()).ToList();

        // A non-empty list gets GetCustomerMessage(200), and an empty list gets
        // GetResponseMessage(null). For example, zero rows pick the null-based message, while
        // Result still goes through GetSafeResult.
        var response = new ApiResponse<List<CustomerResponseDto>>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = customers.Any() ? PublicMethods.GetCustomerMessage(StatusCodes.Status200OK) : PublicMethods.GetResponseMessage(null),
            Result = PublicMethods.GetSafeResult(customers)
        };

        // Only the count is logged, not the rows, so a list of 250 customers yields one line
        // reading "Output: 250 customers".
        Serilog.Log.ForContext("UserName", UserName)
            .ForContext("IP", IP)
            .ForContext("MessageType", "Info")
            .Information("[GetAllCustomers] Output: {Count} customers", customers.Count);

        return Ok(response);
    }

    [HttpPost("add")]
    [Authorize(Policy = "Sell")]
    [SwaggerOperation(Summary = "افزودن مشتری جدید")]
    public async Task<IActionResult> Add([FromBody] CustomerRequestDto dto, CancellationToken cancellationToken)
    {
        var UserName = HttpContext.Items["UserName"]?.ToString();
        var IP = HttpContext.Items["IP"]?.ToString();

        // The @ operator makes Serilog log every property of the incoming dto, not just its type
        // name.
        Serilog.Log.ForContext("UserName", UserName)
            .ForContext("IP", IP)
            .ForContext("MessageType", "Request")
            .Information("[CreateCustomer] Input: {@Dto}", dto);

        // Whatever int CreateAsync returns becomes Result unchanged. This action never inspects
        // it.
        var result = await _facade.CreateAsync(dto, cancellationToken);

        var response = new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetCustomerMessage(StatusCodes.Status200OK),
            Result = result
        };

        // As with the input, @ logs the whole response object, including Result.
        Serilog.Log.ForContext("UserName", UserName)
            .ForContext("IP", IP)
            .ForContext("MessageType", "Info")
            .Information("[CreateCustomer] Output: {@Response}", response);

        return Ok(response);
    }

    /// <summary>
    /// The int constraint means a non-numeric id matches no route at all, so this action never runs
    /// for it.
    /// </summary>
    [HttpPut("{id:int}")]
    [Authorize(Policy = "Sell")]
    [SwaggerOperation(Summary = "ویرایش مشتری (نام، موبایل، کد ملی، آدرس)؛ مجوز مثل افزودن؛ مشتری نقدی ویرایش نمی‌شود")]
    public async Task<IActionResult> Update(int id, [FromBody] CustomerRequestDto dto, CancellationToken cancellationToken)
    {
        var UserName = HttpContext.Items["UserName"]?.ToString();
        var IP = HttpContext.Items["IP"]?.ToString();

        // Unlike Add, only the id is logged here, not the dto contents.
        Serilog.Log.ForContext("UserName", UserName)
            .ForContext("IP", IP)
            .ForContext("MessageType", "Request")
            .Information("[UpdateCustomer] Id={Id}", id);

        // UpdateAsync returns nothing this action uses. Any failure surfaces as whatever the
        // facade throws, because there is no try/catch here.
        await _facade.UpdateAsync(id, dto, cancellationToken);

        // Result echoes the route id rather than a value from the facade.
        var response = new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "مشتری ویرایش شد",
            Result = id
        };

        // Update writes no output log line, unlike Add and Delete.
        return Ok(response);
    }

    /// <summary>
    /// Add and Update need the Sell policy, but deletion needs RequireAdmin on top of the
    /// class-level checks.
    /// </summary>
    [HttpDelete("{id:int}")]
    [Authorize(Policy = "RequireAdmin")]
    [SwaggerOperation(Summary = "حذف مشتری (حذف نرم؛ فاکتورهای قبلی آن را نشان می‌دهند، فقط ادمین؛ مشتری نقدی حذف نمی‌شود)")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        var UserName = HttpContext.Items["UserName"]?.ToString();
        var IP = HttpContext.Items["IP"]?.ToString();

        Serilog.Log.ForContext("UserName", UserName)
            .ForContext("IP", IP)
            .ForContext("MessageType", "Request")
            .Information("[DeleteCustomer] Input: {Id}", id);

        // Only the id is forwarded. How the row is removed or kept is decided entirely inside
        // DeleteAsync.
        await _facade.DeleteAsync(id, cancellationToken);

        var response = new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "مشتری حذف شد",
            Result = id
        };

        Serilog.Log.ForContext("UserName", UserName)
            .ForContext("IP", IP)
            .ForContext("MessageType", "Info")
            .Information("[DeleteCustomer] Output: {@Response}", response);

        return Ok(response);
    }

    // ---- حساب مشتری (دفتر) ----

    [HttpGet("balances")]
    [Authorize(Policy = "ViewCustomers")]
    [SwaggerOperation(Summary = "مانده‌ی حساب مشتری‌ها (مثبت = بدهکار، منفی = بستانکار)")]
    public async Task<IActionResult> GetBalances(CancellationToken ct)
    {
        // The read-only account actions do no Serilog logging. The facade result goes straight
        // into the response.
        var result = await _accounts.GetBalancesAsync(ct);
        // The message comes from GetResponseMessage(result), so it follows the facade result. The
        // write actions use fixed message text instead.
        return Ok(new ApiResponse<List<CustomerBalanceDto>>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage(result),
            Result = result
        });
    }

    [HttpGet("{id:int}/account")]
    [Authorize(Policy = "ViewCustomers")]
    [SwaggerOperation(Summary = "صورت‌حساب مشتری: فروش نسیه، برگشت به حساب، دریافت، پرداخت و چک برگشتی با مانده")]
    public async Task<IActionResult> GetAccount(int id, CancellationToken ct)
    {
        // No existence check is made here, so the outcome for an unknown id is whatever
        // GetAccountAsync does.
        var result = await _accounts.GetAccountAsync(id, ct);
        return Ok(new ApiResponse<CustomerAccountDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetResponseMessage(result),
            Result = result
        });
    }

    /// <summary>
    /// Both policies must succeed, on top of the class-level SellerScoped policy.
    /// </summary>
    [HttpPost("{id:int}/receive")]
    [Authorize(Policy = "BranchScoped")]
    [Authorize(Policy = "ReceiveFromCustomers")]
    [SwaggerOperation(Summary = "دریافت از مشتری (نقد، کارت یا چک)؛ بدهی مشتری کم می‌شود")]
    public async Task<IActionResult> Receive(int id, [FromBody] CustomerTransactionRequestDto dto, CancellationToken ct)
    {
        var UserName = HttpContext.Items["UserName"]?.ToString();
        var IP = HttpContext.Items["IP"]?.ToString();
        // Method and Amount are logged from the dto so each receipt can be traced before the
        // facade runs.
        Serilog.Log.ForContext("UserName", UserName).ForContext("IP", IP).ForContext("MessageType", "Request")
            .Information("[CustomerReceive] Customer={Id} Method={Method} Amount={Amount}", id, dto.Method, dto.Amount);

        // The scope is built from the current user and passed to the facade; this action does no
        // branch filtering itself.
        var scope = ScopeHelper.BuildScope(User);
        // Any scope check happens inside ReceiveAsync, which gets the id, dto and scope together.
        // Its int result is returned as Result unchanged.
        var result = await _accounts.ReceiveAsync(id, dto, scope, ct);
        return Ok(new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "دریافت از مشتری ثبت شد",
            Result = result
        });
    }

    /// <summary>
    /// The cap at the customer's credit in the summary is not checked here. Only the id, dto and
    /// scope reach PayAsync.
    /// </summary>
    [HttpPost("{id:int}/pay")]
    [Authorize(Policy = "BranchScoped")]
    [Authorize(Policy = "ManageCustomerAccounts")]
    [SwaggerOperation(Summary = "پرداخت به مشتری (نقد یا کارت) حداکثر تا مبلغ بستانکاری او")]
    public async Task<IActionResult> Pay(int id, [FromBody] CustomerTransactionRequestDto dto, CancellationToken ct)
    {
        var UserName = HttpContext.Items["UserName"]?.ToString();
        var IP = HttpContext.Items["IP"]?.ToString();
        // This has the same logging shape as Receive, but with the CustomerPay tag, so the two
        // money movements can be told apart in the logs.
        Serilog.Log.ForContext("UserName", UserName).ForContext("IP", IP).ForContext("MessageType", "Request")
            .Information("[CustomerPay] Customer={Id} Method={Method} Amount={Amount}", id, dto.Method, dto.Amount);

        var scope = ScopeHelper.BuildScope(User);
        // Pay passes the same three inputs as Receive but to PayAsync, so any limits on the amount
        // are applied there.
        var result = await _accounts.PayAsync(id, dto, scope, ct);
        return Ok(new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "پرداخت به مشتری ثبت شد",
            Result = result
        });
    }
}
