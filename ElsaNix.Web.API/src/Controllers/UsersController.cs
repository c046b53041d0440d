/*
 * Provides admin-only endpoints for user accounts: a paged user list, the role list, account
 * creation, role assignment, activation, display name, branch transfer, temporary password,
 * unlocking and revoking sessions. Each action reads UserName and IP from HttpContext.Items for
 * Serilog context, makes one IUserFacade call, and returns an ApiResponse with the code from
 * PublicMethods.GetResponseCode200. AssignRoles and SetActive also resolve the calling admin's
 * integer id through TryGetActorId and pass it to the facade. The other actions pass only the
 * target user id taken from the route. The facade is the only state shared between actions.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Security;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System.Security.Claims;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// Every action requires both the Settings feature and the RequireAdmin policy, because
    /// class-level attributes apply to all members.
    /// </summary>
    [Route("api/Users")]
    [ApiController]
    [RequiresFeature(Feature.Settings)]
    [Authorize(Policy = "RequireAdmin")]
    public class UsersController : ControllerBase
    {
        #region Private Fields
        /// <summary>
        /// Single backing service for every action. It is assigned only in the constructor.
        /// </summary>
        private IUserFacade _facade;
        #endregion
        #region Constructor
        public UsersController(ILogger<UsersController> logger, IUserFacade facade, IHttpContextAccessor httpContextAccessor)
        {
            _facade = facade;
        }
        #endregion

        /// <summary>
        /// Paging defaults apply when the query string omits them. For example, GET
        /// api/Users?search=abc calls the facade with search "abc", page 1 and pageSize 20.
        /// </summary>
        [HttpGet]
        [SwaggerOperation(Summary = "لیست کاربران با صفحه‌بندی و جستجو در نام کاربری")]
        public async Task<IActionResult> GetAll([FromQuery] int page = 1, [FromQuery] int pageSize = 20, [FromQuery] string? search = null, CancellationToken ct = default)
        {
            // These Items entries are set earlier in the pipeline. If either is absent, ?. yields
            // null, the log property is null, and the request still proceeds.
            var currentUserName = HttpContext.Items["UserName"]?.ToString();
            var currentIP = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Request")
                .Information("[Users/GetAll] Input: Page={Page} PageSize={PageSize} Search={Search}", page, pageSize, search);

            // page, pageSize and search go to the facade unchecked, so range handling lives there.
            // A null search is passed through as is.
            var result = await _facade.GetPagedAsync(search, page, pageSize, ct);

            // This logs Page and PageSize from the result, not from the query string.
            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Info")
                .Information("[Users/GetAll] Output: Page={Page} PageSize={PageSize} Total={Total} Count={Count}",
                    result.Page, result.PageSize, result.Total, result.Items.Count);

            // The message is computed from this page's Items, not from Total.
            return Ok(new ApiResponse<PagedResultDto<UserResponseDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result.Items),
                Result = result
            });
        }

        /// <summary>
        /// GetRoles writes no log entries and takes no input besides the cancellation token.
        /// </summary>
        [HttpGet("roles")]
        [SwaggerOperation(Summary = "لیست نقش‌ها")]
        public async Task<IActionResult> GetRoles(CancellationToken ct)
        {
            // The same list the facade returns is passed straight through as Result.
            var result = await _facade.GetRolesAsync(ct);

            return Ok(new ApiResponse<List<RoleResponseDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = result
            });
        }

        /// <summary>
        /// Creating a user does not call TryGetActorId, so the facade is not told which admin made
        /// the request.
        /// </summary>
        [HttpPost("add")]
        [SwaggerOperation(Summary = "ایجاد کاربر جدید")]
        public async Task<IActionResult> Add([FromBody] UserCreateRequestDto dto, CancellationToken ct)
        {
            var currentUserName = HttpContext.Items["UserName"]?.ToString();
            var currentIP = HttpContext.Items["IP"]?.ToString();

            // Only these listed fields are destructured into the log. Any other DTO member never
            // reaches it, and adding a field here writes it to the log.
            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Request")
                .Information("[Users/Add] Input: {@Dto}", new { dto.UserName, dto.IsActive, dto.SellerId, dto.BranchId, dto.Roles });

            // Facade failures are not caught here. They propagate out of the action, and the
            // output log and response are skipped.
            var id = await _facade.CreateUserAsync(dto, ct);

            // GetSafeResult wraps the facade's returned id before it goes into the response.
            var response = new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetUserMessage(StatusCodes.Status200OK),
                Result = PublicMethods.GetSafeResult<int>(id)
            };

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Info")
                .Information("[Users/Add] Output: {@Response}", response);

            return Ok(response);
        }

        /// <summary>
        /// This action sends the caller's id along with the request body.
        /// </summary>
        [HttpPost("assign-roles")]
        [SwaggerOperation(Summary = "نسبت دادن نقش‌ها به کاربر (نقش ناموجود → ۴۰۰)")]
        public async Task<IActionResult> AssignRoles([FromBody] UserAssignRolesRequestDto dto, CancellationToken ct)
        {
            var currentUserName = HttpContext.Items["UserName"]?.ToString();
            var currentIP = HttpContext.Items["IP"]?.ToString();

            // The whole DTO is destructured with @, so every one of its members is written to the
            // log.
            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Request")
                .Information("[Users/AssignRoles] Input: {@Dto}", dto);

            // The input log above is written even when this check then returns 401. No role change
            // reaches the facade without an integer actor id.
            if (!TryGetActorId(out var actorId))
            {
                return Unauthorized();
            }

            // actorId, taken from the token, comes first, and the target and roles come from the
            // body.
            await _facade.AssignRolesAsync(actorId, dto, ct);

            // Result is the fixed string "ok", not data read back from the facade.
            var response = new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetRoleMessage(StatusCodes.Status200OK),
                Result = PublicMethods.GetSafeResult<string>("ok")
            };

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Info")
                .Information("[Users/AssignRoles] Output: {@Response}", response);

            return Ok(response);
        }

        /// <summary>
        /// userId in the route names the account to change. It is separate from actorId, which
        /// identifies the admin making the call.
        /// </summary>
        [HttpPost("set-active/{userId:int}")]
        [SwaggerOperation(Summary = "فعال/غیرفعال کردن کاربر")]
        public async Task<IActionResult> SetActive(int userId, [FromBody] UserSetActiveRequestDto dto, CancellationToken ct)
        {
            var currentUserName = HttpContext.Items["UserName"]?.ToString();
            var currentIP = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Request")
                .Information("[Users/SetActive] Input: {UserId} IsActive={IsActive}", userId, dto.IsActive);

            // Same rule as AssignRoles: without an integer NameIdentifier claim, the call stops
            // with 401 before the facade is reached.
            if (!TryGetActorId(out var actorId))
            {
                return Unauthorized();
            }

            // The caller's id and the target id are separate arguments. The target comes only from
            // the route, never from the token.
            await _facade.SetActiveAsync(actorId, userId, dto, ct);

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Info")
                .Information("[Users/SetActive] Output: user {UserId} IsActive={IsActive}", userId, dto.IsActive);

            // The message mirrors the requested state in dto.IsActive, not a value read back after
            // the update.
            return Ok(new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = dto.IsActive ? "کاربر فعال شد" : "کاربر غیرفعال شد",
                Result = PublicMethods.GetSafeResult<string>("ok")
            });
        }

        /// <summary>
        /// Unlike SetActive, this action does not resolve an actor id. The facade receives only the
        /// target and the DTO.
        /// </summary>
        [HttpPost("set-display-name/{userId:int}")]
        [SwaggerOperation(Summary = "تغییر نام نمایشی کاربر (خالی = بدون نام)؛ نام کاربری عوض نمی‌شود")]
        public async Task<IActionResult> SetDisplayName(int userId, [FromBody] UserSetDisplayNameRequestDto dto, CancellationToken ct)
        {
            // Only userId is logged, not the new name, and this action writes no output log entry.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString()).ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[Users/SetDisplayName] Input: {UserId}", userId);

            // Facade exceptions propagate, so the success response is only built after the call
            // returns.
            await _facade.SetDisplayNameAsync(userId, dto, ct);

            return Ok(new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "نام نمایشی کاربر ذخیره شد",
                Result = PublicMethods.GetSafeResult<string>("ok")
            });
        }

        /// <summary>
        /// BranchId from the body is logged both before and after the facade call, so a failed
        /// transfer leaves only the input entry.
        /// </summary>
        [HttpPost("set-branch/{userId:int}")]
        [SwaggerOperation(Summary = "انتقال کاربر به شعبه‌ی دیگر (فروشنده از شعبه گرفته می‌شود)")]
        public async Task<IActionResult> SetBranch(int userId, [FromBody] UserSetBranchRequestDto dto, CancellationToken ct)
        {
            var currentUserName = HttpContext.Items["UserName"]?.ToString();
            var currentIP = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Request")
                .Information("[Users/SetBranch] Input: {UserId} BranchId={BranchId}", userId, dto.BranchId);

            // The facade receives only the target id and the DTO, with no actor id.
            await _facade.SetBranchAsync(userId, dto, ct);

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Info")
                .Information("[Users/SetBranch] Output: user {UserId} BranchId={BranchId}", userId, dto.BranchId);

            return Ok(new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "شعبه‌ی کاربر تغییر کرد",
                Result = PublicMethods.GetSafeResult<string>("ok")
            });
        }

        /// <summary>
        /// The admin supplies the temporary value in the body. The facade is given only the target
        /// id and that DTO.
        /// </summary>
        [HttpPost("reset-password/{userId:int}")]
        [SwaggerOperation(Summary = "تعیین رمز موقت توسط ادمین؛ کاربر در ورود بعدی باید رمز را عوض کند")]
        public async Task<IActionResult> ResetPassword(int userId, [FromBody] UserResetPasswordRequestDto dto, CancellationToken ct)
        {
            var currentUserName = HttpContext.Items["UserName"]?.ToString();
            var currentIP = HttpContext.Items["IP"]?.ToString();

            // Only userId is logged. The request body, including whatever the new password value
            // is, is never written to the log.
            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Request")
                .Information("[Users/ResetPassword] Input: {UserId}", userId);

            // If this call throws, the output log entry below is never written.
            await _facade.ResetPasswordAsync(userId, dto, ct);

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Info")
                .Information("[Users/ResetPassword] Output: temporary password set for user {UserId}", userId);

            return Ok(new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "رمز موقت ثبت شد؛ کاربر در ورود بعدی باید رمز را تغییر دهد",
                Result = PublicMethods.GetSafeResult<string>("ok")
            });
        }

        /// <summary>
        /// Unlock has no request body. The route id is the only input.
        /// </summary>
        [HttpPost("unlock/{userId:int}")]
        [SwaggerOperation(Summary = "باز کردن قفل حساب کاربر پس از تلاش‌های ناموفق ورود")]
        public async Task<IActionResult> Unlock(int userId, CancellationToken ct)
        {
            var currentUserName = HttpContext.Items["UserName"]?.ToString();
            var currentIP = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Request")
                .Information("[Users/Unlock] Input: {UserId}", userId);

            // The action awaits completion and returns no data from the facade.
            await _facade.UnlockAsync(userId, ct);

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Info")
                .Information("[Users/Unlock] Output: user {UserId} unlocked", userId);

            return Ok(new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "قفل حساب کاربر باز شد",
                Result = PublicMethods.GetSafeResult<string>("ok")
            });
        }

        /// <summary>
        /// Only the target user id is passed. The calling admin's own identity is not resolved.
        /// </summary>
        [HttpPost("revoke-sessions/{userId:int}")]
        [SwaggerOperation(Summary = "خروج کاربر از همه دستگاه‌ها (باطل کردن همه توکن‌ها)")]
        public async Task<IActionResult> RevokeSessions(int userId, CancellationToken ct)
        {
            var currentUserName = HttpContext.Items["UserName"]?.ToString();
            var currentIP = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Request")
                .Information("[Users/RevokeSessions] Input: {UserId}", userId);

            // The success message is returned only after this call completes without throwing.
            await _facade.RevokeSessionsAsync(userId, ct);

            Log.ForContext("UserName", currentUserName).ForContext("IP", currentIP)
                .ForContext("MessageType", "Info")
                .Information("[Users/RevokeSessions] Output: all sessions of user {UserId} revoked", userId);

            return Ok(new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "کاربر از همه دستگاه‌ها خارج شد",
                Result = PublicMethods.GetSafeResult<string>("ok")
            });
        }

        /// <summary>
        /// Returns false, leaving actorId at 0, when the NameIdentifier claim is missing or is not
        /// an integer. int.TryParse accepts a null string and returns false.
        /// </summary>
        private bool TryGetActorId(out int actorId)
        {
            // FindFirstValue reads the first NameIdentifier claim. Only the format is checked, so
            // a claim of "42" yields 42, and "-5" also parses and returns true with -5.
            return int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out actorId);
        }
    }

}
