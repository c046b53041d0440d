/*
 * Lists cheques by merging those received from customers with those paid to suppliers, and routes
 * a status change for a single cheque to the side that owns it. The list call fans out to one or
 * both account services depending on the direction filter. It then sorts the combined set and maps
 * each item to a DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Application.Mappings;

namespace ElsaNix.Web.Application.Facades
{
    public class ChequeFacade : IChequeFacade
    {
        private readonly ICustomerAccountService _customers;
        private readonly ISupplierService _suppliers;

        public ChequeFacade(ICustomerAccountService customers, ISupplierService suppliers)
        {
            _customers = customers;
            _suppliers = suppliers;
        }

        public async Task<List<ChequeDto>> GetChequesAsync(int? status, int? direction, RequestScopeModel scope, CancellationToken ct = default)
        {
            // A null direction means both sides are read. Any value other than 1 or 2 is rejected
            // before either service is called.
            if (direction != null && direction != 1 && direction != 2)
                throw new DomainValidationException("نوع چک (دریافتی/پرداختی) نامعتبر است");

            var items = new List<ChequeModel>();
            // Direction 1 reads the customer side. A null status is passed on as null rather than
            // being cast to the enum.
            if (direction == null || direction == 1)
                items.AddRange(await _customers.GetChequesAsync(status == null ? null : (ChequeStatus)status.Value, scope, ct));
            if (direction == null || direction == 2)
                items.AddRange(await _suppliers.GetPaidChequesAsync(status == null ? null : (ChequeStatus)status.Value, scope, ct));

            // Sorting happens after merging, so customer and supplier cheques are interleaved by
            // due date. Two cheques due on the same day are ordered by which was received first.
            return items
                .OrderBy(c => c.DueDate)
                .ThenBy(c => c.ReceivedAt)
                .Select(c => c.ToDto())
                .ToList();
        }

        public Task SetChequeStatusAsync(int source, int id, ChequeStatusRequestDto dto, RequestScopeModel scope, CancellationToken ct = default)
        {
            var src = (ChequeSource)source;
            // Only the Purchase and SupplierPayment sources go to the supplier service. Every
            // other source value is handled by the customer service.
            if (src == ChequeSource.Purchase || src == ChequeSource.SupplierPayment)
                return _suppliers.SetChequeStatusAsync(src, id, (ChequeStatus)dto.Status, scope, ct);
            return _customers.SetChequeStatusAsync(src, id, (ChequeStatus)dto.Status, scope, ct);
        }
    }
}
