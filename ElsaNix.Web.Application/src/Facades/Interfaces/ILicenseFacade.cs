/*
 * Declares a read of the license status, plus license import, activation and refresh; each returns
 * a LicenseStatusResponseDto.
 */
using ElsaNix.Web.Application.Dtos.Licensing;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface ILicenseFacade
{
    /// <summary>
    /// Only GetStatus is synchronous; import and activate also take an optional user id.
    /// </summary>
    LicenseStatusResponseDto GetStatus();
    Task<LicenseStatusResponseDto> ImportAsync(LicenseImportRequestDto dto, int? userId, CancellationToken ct = default);
    Task<LicenseStatusResponseDto> ActivateAsync(LicenseActivateRequestDto dto, int? userId, CancellationToken ct = default);
    Task<LicenseStatusResponseDto> RefreshAsync(CancellationToken ct = default);
}
