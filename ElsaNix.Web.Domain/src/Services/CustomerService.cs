/*
 * Creates, lists, edits and deletes customers through the customer repository, where customers
 * flagged IsDefault stand for cash sales. CreateAsync turns a nameless customer into a cash-named
 * default, and also promotes a cash-named customer to default while no default exists. UpdateAsync
 * and DeleteAsync both refuse a default customer. A mobile number must match an 11-digit pattern
 * starting with 09 and may not belong to another customer. UpdateAsync also trims fields, turns
 * blanks into null and applies the length constants.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;
using System.Text.RegularExpressions;

namespace ElsaNix.Web.Domain.Services
{
    public class CustomerService : ICustomerService
    {
        private readonly ICustomerRepository _customerRepository;

        /// <summary>
        /// These limits are applied in UpdateAsync.
        /// </summary>
        private const int FullNameMaxLength = 200;
        private const int NationalIdMaxLength = 20;
        private const int AddressMaxLength = 1000;

        public CustomerService(ICustomerRepository repo)
        {
            _customerRepository = repo;
        }

        public Task<List<Customer>> GetListAsync(CancellationToken ct = default)
            => _customerRepository.GetListAsync(ct);

        public async Task<int> CreateAsync(Customer customer, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(customer.FullName))
            {
                // A blank name is replaced with the fixed cash-customer name and flagged as
                // default, whether or not a default already exists.
                customer.FullName = "مشتری نقدی";
                customer.IsDefault = true;
            }

            if (!string.IsNullOrWhiteSpace(customer.Mobile))
            {
                // The pattern is checked on the value as given. "09123456789" passes, while a
                // leading "+98" or surrounding spaces fail. In .NET, \d also matches non-ASCII
                // decimal digits.
                var mobileIsValid = Regex.IsMatch(customer.Mobile, @"^09\d{9}$");
                if (!mobileIsValid)
                {
                    throw new DomainValidationException("فرمت موبایل نامعتبر است");
                }

                // Any existing customer with this mobile causes a refusal, since a new customer
                // has no id to exclude.
                var mobileExists = await _customerRepository.GetByMobileAsync(customer.Mobile, ct);
                if (mobileExists != null)
                {
                    throw new DomainValidationException("این موبایل قبلاً ثبت شده است");
                }
            }

            // If no default customer exists yet, a customer with the cash customer's name becomes the
            // default.
            if (customer.FullName == "مشتری نقدی" && await _customerRepository.GetDefaultAsync(ct) == null && !customer.IsDefault)
            {
                // When a default already exists, a new customer given the cash name stays
                // non-default. The repository lookup runs only after the name comparison matches.
                customer.IsDefault = true;
            }

            _customerRepository.Add(customer);
            await _customerRepository.SaveChangesAsync(ct);
            return customer.Id;
        }

        /// <summary>
        /// ویرایش مشتری — نام و موبایل و کد ملی و آدرس. مشتری پیش‌فرض (نقدی)
        /// ویرایش نمی‌شود، و موبایل ثبت‌شده یکتا می‌ماند.
        /// </summary>
        public async Task UpdateAsync(int id, Customer values, CancellationToken ct = default)
        {
            var customer = await _customerRepository.GetByIdAsync(id, ct)
                ?? throw new EntityNotFoundException("مشتری یافت نشد");

            if (customer.IsDefault)
                throw new DomainValidationException("مشتری پیش‌فرض (نقدی) ویرایش نمی‌شود");

            // The name is only trimmed, with null treated as empty. The other fields go through
            // Clean, so blank values are stored as null.
            var name = (values.FullName ?? "").Trim();
            var mobile = Clean(values.Mobile);
            var nationalId = Clean(values.NationalId);
            var address = Clean(values.Address);

            if (name.Length == 0)
                throw new DomainValidationException("نام مشتری الزامی است");
            if (name.Length > FullNameMaxLength)
                throw new DomainValidationException($"نام مشتری حداکثر {FullNameMaxLength} کاراکتر است");
            if (nationalId is not null && nationalId.Length > NationalIdMaxLength)
                throw new DomainValidationException($"کد ملی حداکثر {NationalIdMaxLength} کاراکتر است");
            if (address is not null && address.Length > AddressMaxLength)
                throw new DomainValidationException($"آدرس حداکثر {AddressMaxLength} کاراکتر است");
            if (mobile is not null)
            {
                if (!Regex.IsMatch(mobile, @"^09\d{9}$"))
                    throw new DomainValidationException("فرمت موبایل نامعتبر است");
                var other = await _customerRepository.GetByMobileAsync(mobile, ct);
                // The customer's own record is excluded by comparing ids, so saving with an
                // unchanged mobile passes.
                if (other is not null && other.Id != id)
                    throw new DomainValidationException($"این موبایل قبلاً برای «{other.FullName}» ثبت شده است");
            }

            customer.FullName = name;
            // Clearing the mobile, national id or address stores null rather than an empty string.
            customer.Mobile = mobile;
            customer.NationalId = nationalId;
            customer.Address = address;
            await _customerRepository.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only input, and otherwise the trimmed value.
        /// </summary>
        private static string? Clean(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// حذف مشتری؛ مشتری پیش‌فرض (نقدی) حذف نمی‌شود.
        /// </summary>
        public async Task DeleteAsync(int id, CancellationToken ct = default)
        {
            var customer = await _customerRepository.GetByIdAsync(id, ct)
                ?? throw new EntityNotFoundException("مشتری یافت نشد");

            // The default cash customer can never be deleted through this method.
            if (customer.IsDefault)
                throw new DomainValidationException("مشتری پیش‌فرض (نقدی) حذف نمی‌شود");

            _customerRepository.Remove(customer);
            await _customerRepository.SaveChangesAsync(ct);
        }
    }
}
