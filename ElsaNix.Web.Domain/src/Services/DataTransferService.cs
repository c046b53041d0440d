/*
 * Handles bulk import and export of products, customers and suppliers. The export methods load
 * every record from the repositories; customers and suppliers are paired with a balance and sorted
 * by Id. Each import method runs in the same order. It checks the row count, loads existing
 * records into lookup dictionaries and validates each row, storing errors on the row. It then
 * creates or updates tracked entities only for rows without errors and counts them as Created,
 * Updated or Unchanged. SaveAsync calls SaveChangesAsync only when commit is requested and no row
 * in the file had an error.
 */
using System.Text.RegularExpressions;
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Extensions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Import;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Purchasing;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// ورودی و خروجی گروهی کالاها، مشتری‌ها و تأمین‌کننده‌ها.
/// خطای هر ردیف گزارش می‌شود و فایل فقط وقتی ذخیره می‌شود که هیچ ردیفی خطا نداشته باشد.
/// </summary>
public class DataTransferService : IDataTransferService
{
    /// <summary>حداکثر تعداد ردیف‌های یک فایل.</summary>
    public const int MaxRows = 5000;

    /// <summary>طول‌های ستون‌های جدول مربوطه؛ عدد مستقیم در قواعد نباید تکرار شود.</summary>
    private const int ProductNameMax = 150;
    private const int BarcodeMax = 50;
    private const int DescriptionMax = 500;
    private const int CategoryTitleMax = 150;
    /// <summary>
    /// This limit also bounds supplier names, and DescriptionMax also bounds supplier notes.
    /// </summary>
    private const int CustomerNameMax = 200;
    private const int NationalIdMax = 20;
    private const int AddressMax = 1000;

    /// <summary>
    /// بارکد، عنوان دسته و نام تأمین‌کننده بدون حساسیت به بزرگی و کوچکی حرف مقایسه می‌شوند.
    /// </summary>
    private static readonly StringComparer Key = StringComparer.OrdinalIgnoreCase;

    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly ICustomerRepository _customers;
    private readonly ICustomerAccountRepository _customerAccounts;
    private readonly ISupplierRepository _suppliers;
    private readonly IAuditLogRepository _auditLogs;
    /// <summary>
    /// Every write in this class, for exports and imports alike, reaches storage only through
    /// SaveChangesAsync on this unit of work.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public DataTransferService(
        IProductRepository products,
        ICategoryRepository categories,
        ICustomerRepository customers,
        ICustomerAccountRepository customerAccounts,
        ISupplierRepository suppliers,
        IAuditLogRepository auditLogs,
        IUnitOfWork uow)
    {
        _products = products;
        _categories = categories;
        _customers = customers;
        _customerAccounts = customerAccounts;
        _suppliers = suppliers;
        _auditLogs = auditLogs;
        _uow = uow;
    }

    #region خروجی

    public Task<List<Product>> GetProductsForExportAsync(CancellationToken ct = default)
        => _products.GetAllForExportAsync(ct);

    /// <summary>
    /// Customers with no entry in the balance dictionary get 0 from GetValueOrDefault. For example,
    /// a customer with Id 7 and no account rows exports with a balance of 0.
    /// </summary>
    public async Task<List<(Customer Customer, decimal Balance)>> GetCustomersForExportAsync(
        CancellationToken ct = default)
    {
        var customers = await _customers.GetAllAsync(ct);
        var balances = await _customerAccounts.GetBalancesAsync(null, ct);
        return customers.OrderBy(c => c.Id)
            .Select(c => (c, balances.GetValueOrDefault(c.Id)))
            .ToList();
    }

    /// <summary>
    /// Supplier balances come from the supplier repository itself rather than an account
    /// repository. Missing entries default to 0 here as well.
    /// </summary>
    public async Task<List<(Supplier Supplier, decimal Balance)>> GetSuppliersForExportAsync(
        CancellationToken ct = default)
    {
        var suppliers = await _suppliers.GetAllAsync(ct);
        var balances = await _suppliers.GetBalancesAsync(null, ct);
        return suppliers.OrderBy(s => s.Id)
            .Select(s => (s, balances.GetValueOrDefault(s.Id)))
            .ToList();
    }

    /// <summary>
    /// Adds an audit event holding only the row count and saves it straight away, independently of
    /// any import.
    /// </summary>
    public async Task LogExportAsync(string entityType, int rows, CancellationToken ct = default)
    {
        _auditLogs.Add(AuditEvents.Bulk("Export", entityType, new Dictionary<string, int>() { ["Rows"] = rows }));
        await _uow.SaveChangesAsync(ct);
    }

    #endregion
    #region کالاها

    /// <summary>
    /// کالا با بارکد (بدون حساسیت به بزرگی حرف) پیدا می‌شود؛ اگر چند کالا یک بارکد داشته باشند،
    /// آن ردیف خطا می‌گیرد. موجودی فقط برای کالای جدید ثبت می‌شود.
    /// </summary>
    public async Task<ImportResultModel> ImportProductsAsync(
        IReadOnlyList<ProductImportRow> rows, bool commit, RequestScopeModel scope,
        CancellationToken ct = default)
    {
        // Throws for an empty file or one with more than MaxRows rows before any repository is
        // queried.
        CheckRowCount(rows.Count);
        var result = new ImportResultModel() { Total = rows.Count };

        // OfType drops null barcodes, and Distinct uses the case-insensitive comparer, so "ab1"
        // and "AB1" are sent once.
        var barcodes = rows.Select(r => r.Barcode).OfType<string>().Distinct(Key).ToList();
        var found = await _products.GetByBarcodesForUpdateAsync(barcodes, ct);
        // Grouping keeps a list for each barcode, so two stored products "ab1" and "AB1" produce
        // one key with a two-item list. The row loop turns that list into an error instead of
        // picking one product.
        var existing = found.GroupBy(p => p.Barcode, Key)
            .ToDictionary(g => g.Key, g => g.ToList(), Key);
        // Categories are ordered by Id before grouping by trimmed title, so when titles collide,
        // First keeps the lowest Id.
        var categories = (await _categories.GetAllAsync(ct)).OrderBy(c => c.Id)
            .GroupBy(c => c.Title.Trim(), Key).ToDictionary(g => g.Key, g => g.First(), Key);

        // Maps each barcode to the first row number it appeared in, so a later duplicate can name
        // that row.
        var seen = new Dictionary<string, int>(Key);
        // The branch is resolved lazily and only once, the first time a new product has positive
        // stock. If resolving throws, branchId stays null and each later row of this kind retries
        // and gets the same error.
        int? branchId = null;
        // Counts existing products whose row carried a Stock value; their stock is ignored and
        // reported in a note.
        var stockRows = 0;

        foreach (var row in rows)
        {
            var errors = row.Errors;
            var barcode = row.Barcode;
            // These checks exclude one another, so a missing or over-long barcode is never
            // recorded in seen.
            if (barcode == null)
            {
                errors.Add("بارکد الزامی است");
            }
            else if (barcode.Length > BarcodeMax)
            {
                errors.Add($"بارکد حداکثر {BarcodeMax} کاراکتر است");
            }
            else if (!seen.TryAdd(barcode, row.RowNumber))
            {
                errors.Add($"این بارکد در ردیف {seen[barcode]} هم آمده است");
            }

            CheckLength(errors, row.Name, ProductNameMax, "نام کالا");
            CheckLength(errors, row.Description, DescriptionMax, "توضیحات");
            CheckLength(errors, row.Category, CategoryTitleMax, "دسته‌بندی");
            if (row.Price < 0m) errors.Add("قیمت فروش نمی‌تواند منفی باشد");
            if (row.PurchasePrice < 0m) errors.Add("قیمت خرید نمی‌تواند منفی باشد");
            if (row.Stock < 0) errors.Add("موجودی نمی‌تواند منفی باشد");
            // A null MinStock matches neither relational pattern, so an empty cell passes.
            if (row.MinStock is < 0 or > ProductService.MaxMinStock)
            {
                errors.Add($"حداقل موجودی باید بین ۰ و {ProductService.MaxMinStock:N0} باشد");
            }

            // A null result means no stored product, so the row creates one. One match means the
            // row updates it, and more than one is the error below.
            var matches = barcode == null ? null : existing.GetValueOrDefault(barcode);
            if (matches is { Count: > 1 })
            {
                errors.Add("چند کالا با این بارکد ثبت شده است؛ اول بارکد تکراری را در صفحه‌ی کالاها درست کنید");
            }
            var product = matches is { Count: 1 } ? matches[0] : null;

            // These requirements apply only to new products. A new product needs a purchase price
            // above 0, but an update accepts 0 because the line-145 check rejects only negative
            // prices.
            if (matches == null)
            {
                if (row.Name == null) errors.Add("نام کالا برای کالای جدید الزامی است");
                if (row.Price == null) errors.Add("قیمت فروش برای کالای جدید الزامی است");
                if (row.PurchasePrice == null || row.PurchasePrice.Value <= 0m)
                {
                    errors.Add("قیمت خرید کالای جدید الزامی است و باید بیشتر از صفر باشد");
                }
                // A null Stock makes the lifted comparison false, so no branch is needed.
                if (row.Stock > 0 && branchId == null)
                {
                    try { branchId = scope.RequireEffectiveIds(null, null).BranchId; }
                    catch (DomainValidationException ex) { errors.Add(ex.Message); }
                }
            }

            // AddErrors copies the row's errors into the result. All validation runs before this
            // point, so a failing row never creates a category or entity.
            if (AddErrors(result, row)) continue;

            // Runs only for valid rows and may create and register a new category.
            var category = row.Category == null ? null : ResolveCategory(row.Category, categories, result);
            if (product == null)
            {
                // The null-forgiving operators rely on the checks above, which reject a new
                // product without a barcode, name, sales price or positive purchase price.
                var added = new Product()
                {
                    Name = row.Name!,
                    Barcode = barcode!,
                    Price = row.Price!.Value,
                    PurchasePrice = row.PurchasePrice!.Value,
                    Category = category,
                    TaxExempt = row.TaxExempt ?? false,
                    Description = row.Description,
                    MinStock = row.MinStock
                };
                // A stock record is added only for a positive quantity, using the branch resolved
                // during validation.
                if (row.Stock > 0)
                {
                    added.Stocks.Add(new Stock() { BranchId = branchId!.Value, Qty = row.Stock!.Value });
                }
                _products.Add(added);
                result.Created++;
            }
            else
            {
                // The non-short-circuit |= makes every Assign run even after an earlier one
                // reports a change.
                bool changed = Assign(product.Name, row.Name, v => product.Name = v);
                changed |= Assign(product.Price, row.Price, v => product.Price = v);
                changed |= Assign(product.PurchasePrice, row.PurchasePrice, v => product.PurchasePrice = v);
                changed |= Assign(product.TaxExempt, row.TaxExempt, v => product.TaxExempt = v);
                changed |= Assign(product.Description, row.Description, v => product.Description = v);
                // A null MinStock in the file leaves the stored value untouched.
                if (row.MinStock != null && product.MinStock != row.MinStock)
                {
                    product.MinStock = row.MinStock.Value;
                    changed = true;
                }
                // An Id of 0 marks a category created earlier in this file and not yet saved, so
                // comparing Ids cannot tell whether it is already assigned. It is assigned anyway
                // and the row counts as changed.
                if (category != null && (category.Id == 0 || product.CategoryId != category.Id))
                {
                    product.Category = category;
                    changed = true;
                }
                // Stock for existing products is never written here; it is only counted for the
                // note below.
                if (row.Stock != null) stockRows++;
                Count(result, changed);
            }
        }

        if (stockRows > 0)
        {
            result.Notes.Add(
                $"ستون موجودی برای {stockRows} کالای موجود نادیده گرفته شد؛ "
                + "موجودی کالای موجود فقط با فاکتور خرید یا تنظیم موجودی تغییر می‌کند");
        }
        return await SaveAsync(result, commit, "Product", ct);
    }

    /// <summary>
    /// دسته‌ای را که نیست می‌سازد و عنوانش را در <see cref="ImportResultModel.NewCategories"/> گزارش می‌کند؛
    /// دسته‌ی ساخته‌شده برای ردیف‌های بعدی همین فایل هم پیدا می‌شود.
    /// </summary>
    private Category ResolveCategory(string title, Dictionary<string, Category> byTitle, ImportResultModel result)
    {
        // byTitle is shared across all rows and compares case-insensitively, so "Tools" and
        // "tools" in later rows reuse the category created for the first one.
        if (byTitle.TryGetValue(title, out var existing)) return existing;
        var created = new Category() { Title = title };
        _categories.Add(created);
        byTitle[title] = created;
        result.NewCategories.Add(title);
        return created;
    }

    #endregion
    #region مشتری‌ها

    /// <summary>
    /// مشتری با کد یا موبایل پیدا می‌شود؛ موبایل تکراری در فایل یا موبایلی که برای مشتری دیگری ثبت شده،
    /// خطای همان ردیف است.
    /// </summary>
    public async Task<ImportResultModel> ImportCustomersAsync(
        IReadOnlyList<CustomerImportRow> rows, bool commit, CancellationToken ct = default)
    {
        CheckRowCount(rows.Count);
        var result = new ImportResultModel() { Total = rows.Count };

        // All customers are loaded and matched in memory. byId assumes Ids are unique.
        var customers = await _customers.GetAllAsync(ct);
        var byId = customers.ToDictionary(c => c.Id);
        // Customers without a mobile are left out. When several share a number, First keeps the
        // first one in repository order.
        var byMobile = customers.Where(c => c.Mobile != null)
            .GroupBy(c => c.Mobile!).ToDictionary(g => g.Key, g => g.First());

        // Reference equality detects two rows resolving to the same loaded entity, whether they
        // matched it by Id or by mobile.
        var seenTargets = new Dictionary<Customer, int>(ReferenceEqualityComparer.Instance);
        var seenMobiles = new Dictionary<string, int>();

        foreach (var row in rows)
        {
            var errors = row.Errors;
            // Normalizing first lets "+98 912-345 6789" and "09123456789" be validated and matched
            // as the same number.
            var mobile = NormalizeMobile(row.Mobile);
            CheckLength(errors, row.FullName, CustomerNameMax, "نام مشتری");
            CheckLength(errors, row.NationalId, NationalIdMax, "کد ملی");
            CheckLength(errors, row.Address, AddressMax, "آدرس");
            // An invalid number is cleared so it is used neither for lookup nor for duplicate
            // checks.
            if (mobile != null && !Regex.IsMatch(mobile, @"^09\d{9}$"))
            {
                errors.Add("موبایل باید ۱۱ رقم باشد و با ۰۹ شروع شود");
                mobile = null;  // خراب است؛ با آن دنبال مشتری نمی‌گردیم
            }

            Customer? target = null;
            // An Id takes priority over the mobile. An unknown Id is an error and does not fall
            // back to a mobile lookup.
            if (row.Id != null)
            {
                if (!byId.TryGetValue(row.Id.Value, out target))
                {
                    errors.Add($"مشتری با کد {row.Id.Value} پیدا نشد");
                }
            }
            else if (mobile != null)
            {
                target = byMobile.GetValueOrDefault(mobile);
            }

            // The mobile checks run only when the target is not a duplicate. A row found by mobile
            // passes, because the owner is its own target. A row with Id 5 carrying a number
            // stored for customer 9 fails.
            if (target != null && !seenTargets.TryAdd(target, row.RowNumber))
            {
                errors.Add($"این مشتری در ردیف {seenTargets[target]} هم آمده است");
            }
            else if (mobile != null)
            {
                if (!seenMobiles.TryAdd(mobile, row.RowNumber))
                {
                    errors.Add($"این موبایل در ردیف {seenMobiles[mobile]} هم آمده است");
                }
                else if (byMobile.TryGetValue(mobile, out var owner) && !ReferenceEquals(owner, target))
                {
                    errors.Add($"این موبایل برای مشتری دیگری (کد {owner.Id}) ثبت شده است");
                }
            }

            // A row with an unknown Id already has an error, so the name is required only when
            // neither an Id nor a mobile match exists.
            if (target == null && row.Id == null && row.FullName == null)
            {
                errors.Add("نام مشتری برای مشتری جدید الزامی است");
            }

            if (AddErrors(result, row)) continue;

            // New customers are stored with the normalized mobile.
            if (target == null)
            {
                _customers.Add(new Customer()
                {
                    FullName = row.FullName!, Mobile = mobile,
                    NationalId = row.NationalId, Address = row.Address
                });
                result.Created++;
            }
            else
            {
                bool changed = Assign(target.FullName, row.FullName, v => target.FullName = v);
                changed |= Assign(target.Mobile, mobile, v => target.Mobile = v);
                changed |= Assign(target.NationalId, row.NationalId, v => target.NationalId = v);
                changed |= Assign(target.Address, row.Address, v => target.Address = v);
                Count(result, changed);
            }
        }
        return await SaveAsync(result, commit, "Customer", ct);
    }

    /// <summary>
    /// فاصله، خط‌تیره و پرانتز را حذف می‌کند و شماره‌ی با پیش‌شماره‌ی ۹۸ یا شماره‌ی ده‌رقمیِ بدون صفر را
    /// به شکل ۰۹… برمی‌گرداند؛ بقیه دست‌نخورده می‌مانند و رشته‌ی خالی null می‌شود.
    /// </summary>
    private static string? NormalizeMobile(string? value)
    {
        // Traced examples: "+98 912-345 6789" becomes "989123456789" after stripping, then
        // "09123456789". "912 345 6789" becomes "9123456789", then "09123456789". Any other text
        // is returned stripped but otherwise unchanged and is left to the caller's regex.
        if (value == null) return null;
        var digits = Regex.Replace(value, @"[\s\-()]", "");
        if (digits.StartsWith('+')) digits = digits[1..];
        if (digits.Length == 12 && digits.StartsWith("989")) return "0" + digits[2..];
        if (digits.Length == 10 && digits.StartsWith('9')) return "0" + digits;
        return digits.Length == 0 ? null : digits;
    }

    #endregion
    #region تأمین‌کننده‌ها

    public async Task<ImportResultModel> ImportSuppliersAsync(
        IReadOnlyList<SupplierImportRow> rows, bool commit, CancellationToken ct = default)
    {
        CheckRowCount(rows.Count);
        var result = new ImportResultModel() { Total = rows.Count };

        var suppliers = await _suppliers.GetAllAsync(ct);
        var byId = suppliers.ToDictionary(s => s.Id);
        var byName = suppliers.GroupBy(s => s.Name.Trim(), Key)
            .ToDictionary(g => g.Key, g => g.First(), Key);

        var seenTargets = new Dictionary<Supplier, int>(ReferenceEqualityComparer.Instance);
        var seenNames = new Dictionary<string, int>(Key);

        foreach (var row in rows)
        {
            var errors = row.Errors;
            // Only separators are stripped. There is no country-code rewriting, and a leading plus
            // sign is kept.
            var mobile = row.Mobile == null ? null : Regex.Replace(row.Mobile, @"[\s\-()]", "");
            CheckLength(errors, row.Name, CustomerNameMax, "نام تأمین‌کننده");
            CheckLength(errors, row.Address, AddressMax, "آدرس");
            CheckLength(errors, row.Note, DescriptionMax, "توضیحات");
            // An empty result after stripping skips validation. Otherwise an optional plus sign
            // followed by 4 to 19 digits is required.
            if (mobile != null && mobile.Length > 0 && !Regex.IsMatch(mobile, @"^\+?\d{4,19}$"))
            {
                errors.Add("شماره‌ی تماس نامعتبر است (فقط رقم)");
            }
            // The pattern also enforces the 20-digit limit, so there is no separate CheckLength
            // call for this field.
            if (row.NationalId != null && !Regex.IsMatch(row.NationalId, @"^\d{1,20}$"))
            {
                errors.Add("کد ملی/شناسه‌ی اقتصادی فقط رقم است (حداکثر ۲۰ رقم)");
            }
            // An all-separator cell becomes null, which leaves an existing supplier's stored
            // number unchanged rather than clearing it.
            if (mobile != null && mobile.Length == 0) mobile = null;

            Supplier? target = null;
            if (row.Id != null)
            {
                if (!byId.TryGetValue(row.Id.Value, out target))
                {
                    errors.Add($"تأمین‌کننده با کد {row.Id.Value} پیدا نشد");
                }
            }
            else if (row.Name != null)
            {
                // The lookup is case-insensitive against trimmed stored names. row.Name itself is
                // not trimmed here.
                target = byName.GetValueOrDefault(row.Name);
            }

            // The name checks run only when the target is not a duplicate. Renaming supplier 3 to
            // the name of supplier 8 fails, and seenNames also rejects the same name differing
            // only in case.
            if (target != null && !seenTargets.TryAdd(target, row.RowNumber))
            {
                errors.Add($"این تأمین‌کننده در ردیف {seenTargets[target]} هم آمده است");
            }
            else if (row.Name != null)
            {
                if (!seenNames.TryAdd(row.Name, row.RowNumber))
                {
                    errors.Add($"این نام در ردیف {seenNames[row.Name]} هم آمده است");
                }
                else if (byName.TryGetValue(row.Name, out var owner) && !ReferenceEquals(owner, target))
                {
                    errors.Add($"تأمین‌کننده‌ی دیگری (کد {owner.Id}) با این نام ثبت شده است");
                }
            }

            // Without an Id, the name is the only way to find or create a supplier, so it is
            // required.
            if (target == null && row.Id == null && row.Name == null)
            {
                errors.Add("نام تأمین‌کننده الزامی است");
            }

            if (AddErrors(result, row)) continue;

            if (target == null)
            {
                _suppliers.Add(new Supplier()
                {
                    Name = row.Name!, Mobile = mobile, NationalId = row.NationalId,
                    Address = row.Address, Note = row.Note
                });
                result.Created++;
            }
            else
            {
                bool changed = Assign(target.Name, row.Name, v => target.Name = v);
                changed |= Assign(target.Mobile, mobile, v => target.Mobile = v);
                changed |= Assign(target.NationalId, row.NationalId, v => target.NationalId = v);
                changed |= Assign(target.Address, row.Address, v => target.Address = v);
                changed |= Assign(target.Note, row.Note, v => target.Note = v);
                Count(result, changed);
            }
        }
        return await SaveAsync(result, commit, "Supplier", ct);
    }

    #endregion
    #region مشترک

    /// <summary>
    /// The exception reaches the caller directly instead of being reported as a row error.
    /// </summary>
    private static void CheckRowCount(int count)
    {
        if (count == 0) throw new DomainValidationException("فایل هیچ ردیف داده‌ای ندارد");
        if (count > MaxRows)
        {
            throw new DomainValidationException($"هر فایل حداکثر {MaxRows} ردیف دارد؛ فایل را چند تکه کنید");
        }
    }

    /// <summary>
    /// Null passes, and the length is counted in UTF-16 characters.
    /// </summary>
    private static void CheckLength(
        List<string> errors, string? value, int max, string field)
    {
        if (value != null && value.Length > max)
        {
            errors.Add($"{field} حداکثر {max} کاراکتر است");
        }
    }

    /// <summary>
    /// Returns true when the row has any error. A single such row keeps SaveAsync from saving the
    /// whole file.
    /// </summary>
    private static bool AddErrors(ImportResultModel result, ImportRow row)
    {
        result.Errors.AddRange(row.Errors.Select(e => new ImportRowError(row.RowNumber, e)));
        return row.Errors.Count > 0;
    }

    /// <summary>
    /// null یعنی «این فیلد در فایل نبود» و مقدار فعلی دست نمی‌خورد؛ اگر مقدار با مقدار فعلی یکی باشد هم
    /// false برمی‌گردد.
    /// </summary>
    private static bool Assign<T>(T current, T? value, Action<T> set) where T : struct
    {
        // Uses the default equality comparer for T, so decimals 10.0m and 10m compare equal and no
        // change is counted.
        if (value == null || EqualityComparer<T>.Default.Equals(current, value.Value)) return false;
        set(value.Value);
        return true;
    }

    private static bool Assign(string? current, string? value, Action<string> set)
    {
        // The comparison is ordinal and exact, so a change in letter case counts as a change. An
        // empty string is not null and overwrites the stored value.
        if (value == null || value == current) return false;
        set(value);
        return true;
    }

    private static void Count(ImportResultModel result, bool changed)
    {
        // Every existing record reached without errors lands in exactly one of the two counters.
        if (changed) result.Updated++;
        else result.Unchanged++;
    }

    /// <summary>
    /// فقط وقتی commit خواسته شده و هیچ ردیفی خطا ندارد ذخیره می‌کند؛ اگر چیزی ساخته یا تغییر کرده باشد،
    /// رویداد ممیزی هم ثبت می‌شود.
    /// </summary>
    private async Task<ImportResultModel> SaveAsync(
        ImportResultModel result, bool commit, string entityType, CancellationToken ct)
    {
        // On a dry run, or when any row had an error, the result is returned without saving, and
        // Saved is not set here.
        if (!commit || result.Errors.Count > 0) return result;
        // A committed file with nothing created or updated skips the audit event and
        // SaveChangesAsync but is still reported as saved.
        if (result.Created + result.Updated > 0)
        {
            _auditLogs.Add(AuditEvents.Bulk("Import", entityType,
                new Dictionary<string, int>() { ["Created"] = result.Created, ["Updated"] = result.Updated }));
            await _uow.SaveChangesAsync(ct);
        }
        result.Saved = true;
        return result;
    }

    #endregion
}
