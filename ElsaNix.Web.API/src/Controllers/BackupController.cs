using ElsaNix.Web.Application.Dtos.Backup;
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
/// مدیریت بکاپ و بازیابی: گرفتن بکاپ، دانلود/آپلود فایل، برنامه‌ریزی خودکار و Restore سریع -
/// همه‌ی عملیات ادمین‌سیستم است و در لاگ فعالیت ثبت می‌شوند
/// </summary>
[Route("api/Backup")]
[ApiController]
[AlwaysAvailable]
[Authorize(Policy = "RequireAdmin")]
public class BackupController : ControllerBase
{
    private readonly IBackupFacade _facade;
    // سقف آپلود فایل بکاپ (۱۰ گیگابایت)
    private const long MaxUploadBytes = 10L * 1024 * 1024 * 1024;

    public BackupController(IBackupFacade facade)
    {
        _facade = facade;
    }

    /// <summary>
    /// وضعیت بکاپ: پوشه، دسترسی‌های SQL، زمان‌بندی، فایل‌ها و آخرین خطای بکاپ خودکار
    /// </summary>
    [HttpGet]
    [SwaggerOperation(Summary = "وضعیت بکاپ: پوشه، دسترسی‌های SQL، زمان‌بندی، فایل‌ها و آخرین خطای بکاپ خودکار")]
    public async Task<IActionResult> GetStatus(CancellationToken ct)
    {
        LogRequest("GetStatus");
        var result = await _facade.GetStatusAsync(ct);
        return Ok(Wrap(result));
    }

    /// <summary>
    /// زمان‌بندی بکاپ خودکار روزانه (ساعت محلی HH:mm) و تعداد نگهداری
    /// </summary>
    [HttpPut("settings")]
    [RequiresFeature(Domain.Licensing.Feature.ScheduledBackup)]
    [SwaggerOperation(Summary = "زمان‌بندی بکاپ خودکار روزانه (ساعت محلی HH:mm) و تعداد نگهداری")]
    public async Task<IActionResult> SaveSettings([FromBody] BackupSettingsDto dto, CancellationToken ct)
    {
        var userName = HttpContext.Items["UserName"]?.ToString();
        Log.ForContext("UserName", userName).ForContext("MessageType", "Request")
            .Information("[Backup/SaveSettings] Input: {@Settings}", dto);
        var result = await _facade.SaveSettingsAsync(dto, ct);
        return Ok(Wrap(result));
    }

    /// <summary>
    /// بکاپ کامل همین الان
    /// </summary>
    [HttpPost]
    [SwaggerOperation(Summary = "بکاپ کامل همین الان")]
    public async Task<IActionResult> Create(CancellationToken ct)
    {
        LogRequest("Create");
        var result = await _facade.CreateAsync(ct);
        return Ok(Wrap(result));
    }

    /// <summary>
    /// دانلود فایل بکاپ (در لاگ فعالیت ثبت می‌شود)
    /// </summary>
    [HttpGet("files/{fileName}")]
    [SwaggerOperation(Summary = "دانلود فایل بکاپ (در لاگ فعالیت ثبت می‌شود)")]
    public async Task<IActionResult> Download(string fileName, CancellationToken ct)
    {
        LogRequest("Download", fileName);
        var path = await _facade.PrepareDownloadAsync(fileName, ct);
        // Range processing lets clients resume or split a download of a large .bak file. The
        // download name is the one given in the route.
        return PhysicalFile(path, "application/octet-stream", fileName, enableRangeProcessing: true);
    }

    /// <summary>
    /// حذف فایل بکاپ
    /// </summary>
    [HttpDelete("files/{fileName}")]
    [SwaggerOperation(Summary = "حذف فایل بکاپ")]
    public async Task<IActionResult> Delete(string fileName, CancellationToken ct)
    {
        LogRequest("Delete", fileName);
        await _facade.DeleteAsync(fileName, ct);
        return Ok(Wrap(true));
    }

    /// <summary>
    /// آپلود فایل .bak (مثلاً از سرور قبلی) برای بازیابی؛ فقط بکاپ کامل پذیرفته می‌شود
    /// </summary>
    [HttpPost("upload")]
    [RequestSizeLimit(MaxUploadBytes)]  // هر دو سطح Kestrel و فرم
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    [SwaggerOperation(Summary = "آپلود فایل .bak (مثلاً از سرور قبلی) برای بازیابی؛ فقط بکاپ کامل پذیرفته می‌شود")]
    public async Task<IActionResult> Upload(IFormFile? file, CancellationToken ct)
    {
        LogRequest("Upload", file?.FileName);
        // The null check comes before any use of FileName. A zero-length file is rejected the same
        // way as no file.
        if (file is null || file.Length == 0)
            throw new Domain.Exceptions.DomainValidationException("فایل بکاپ انتخاب نشده یا خالی است");
        // Only the extension is checked, case-insensitively. The file content is not inspected
        // here.
        if (!file.FileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            throw new Domain.Exceptions.DomainValidationException("فقط فایل بکاپ SQL Server با پسوند .bak پذیرفته می‌شود");

        // The stream is disposed when this method returns, so UploadAsync must finish reading it
        // before it completes.
        await using var stream = file.OpenReadStream();
        var result = await _facade.UploadAsync(stream, ct);
        return Ok(Wrap(result));
    }

    /// <summary>
    /// بازیابی دیتابیس از یک فایل بکاپ
    /// </summary>
    /// <remarks>اول از وضع فعلی بکاپ گرفته می‌شود (prerestore)؛ در طول بازیابی بقیه‌ی درخواست‌ها ۵۰۳ می‌گیرند و بعد از آن همه باید دوباره وارد شوند</remarks>
    [HttpPost("restore")]
    [SwaggerOperation(Summary = "بازیابی دیتابیس از یک فایل بکاپ", Description = "اول از وضع فعلی بکاپ گرفته می‌شود (prerestore)؛ در طول بازیابی بقیه‌ی درخواست‌ها ۵۰۳ می‌گیرند و بعد از آن همه باید دوباره وارد شوند")]
    public async Task<IActionResult> Restore([FromBody] BackupRestoreRequestDto dto, CancellationToken ct)
    {
        LogRequest("Restore", dto.FileName);
        await _facade.RestoreAsync(dto, ct);
        return Ok(Wrap(true));
    }

    /// <summary>
    /// Wraps any facade result in the standard 200 envelope. The message is chosen from the result
    /// value.
    /// </summary>
    private static ApiResponse<T> Wrap<T>(T result) => new()
    {
        Code = PublicMethods.GetResponseCode200(),
        Message = PublicMethods.GetResponseMessage(result),
        Result = result
    };

    /// <summary>
    /// fileName is null for actions that don't target a file, and it is logged as null.
    /// </summary>
    private void LogRequest(string action, string? fileName = null)
    {
        var userName = HttpContext.Items["UserName"]?.ToString();
        Log.ForContext("UserName", userName).ForContext("IP", HttpContext.Items["IP"]?.ToString()).ForContext("MessageType", "Request")
            .Information("[Backup/{Action}] File: {FileName}", action, fileName);
    }
}
