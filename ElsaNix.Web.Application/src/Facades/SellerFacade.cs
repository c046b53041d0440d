/*
 * Manages sellers and the shop profile. List, create, status and sale-settings calls map DTOs to
 * and from the seller service. Profile calls first work out which seller the request refers to,
 * falling back to the lowest-Id seller. The logo is decoded from a data URL on update and
 * re-encoded as one on read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Common;
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Application.Mappings;

namespace ElsaNix.Web.Application.Facades
{
    public class SellerFacade : ISellerFacade
    {
        private readonly ISellerService _service;

        public SellerFacade(ISellerService service)
        {
            _service = service;
        }

        public async Task<List<SellerResponseDto>> GetListAsync(CancellationToken ct = default)
        {
            var items = await _service.GetListAsync(ct);
            return items.Select(x => x.ToResponseDto()).ToList();
        }

        public async Task<int> CreateAsync(SellerRequestDto dto, CancellationToken ct = default)
            => await _service.CreateAsync(dto.ToEntity(), ct);

        public Task UpdateStatusAsync(int id, bool isActive, CancellationToken ct = default)
            => _service.UpdateStatusAsync(id, isActive, ct);

        public Task UpdateSaleSettingsAsync(int id, SellerSaleSettingsRequestDto dto, CancellationToken ct = default)
            => _service.UpdateSaleSettingsAsync(id, dto.TaxPercent, dto.DutyPercent, dto.CashierMaxDiscountPercent, ct);

        public async Task<ShopProfileResponseDto> GetProfileAsync(RequestScopeModel scope, CancellationToken ct = default)
            => ToProfile(await ResolveAsync(scope, ct));

        public async Task<ShopProfileResponseDto> UpdateProfileAsync(RequestScopeModel scope, ShopProfileRequestDto dto, CancellationToken ct = default)
        {
            var s = await ResolveAsync(scope, ct);
            // The seller is resolved before the update so the service gets a concrete id. The name
            // and decoded logo are passed as they are.
            await _service.UpdateProfileAsync(s.Id, dto.Name, DecodeLogo(dto.Logo), ct);
            // The seller is re-read after the update, so the response reflects what was stored
            // rather than echoing the request.
            return ToProfile(await ResolveAsync(scope, ct));
        }

        private async Task<Domain.Entities.Org.Seller> ResolveAsync(RequestScopeModel scope, CancellationToken ct)
        {
            // A SellerId of 0 counts as unset. For example, with SellerId 0 and HomeSellerId 5 the
            // id becomes 5; with both unset it becomes 0 and the lookup is skipped.
            var id = scope.SellerId != 0 ? scope.SellerId : scope.HomeSellerId ?? 0;
            var s = id > 0 ? await _service.GetByIdAsync(id, ct) : null;
            // If there is no id or the lookup returns null, the seller with the lowest Id is used.
            s ??= (await _service.GetListAsync(ct)).OrderBy(x => x.Id).FirstOrDefault();
            // Throws only when no seller exists at all.
            return s ?? throw new DomainValidationException("فروشنده‌ای تعریف نشده است");
        }

        public static byte[]? DecodeLogo(string? logo) => DataUrlImage.Decode(logo, "لوگو");

        /// <summary>
        /// A null or empty logo yields null. Otherwise the stored content type, or image/png if
        /// none is stored, builds a string such as "data:image/png;base64,...".
        /// </summary>
        private static ShopProfileResponseDto ToProfile(Domain.Entities.Org.Seller s) => new()
        {
            SellerId = s.Id,
            Name = s.Name,
            Logo = s.Logo is { Length: > 0 } ? "data:" + (s.LogoContentType ?? "image/png") + ";base64," + System.Convert.ToBase64String(s.Logo) : null,
            LogoUpdatedAtUtc = s.LogoUpdatedAtUtc,
        };
    }
}
