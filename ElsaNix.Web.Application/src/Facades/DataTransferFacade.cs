/*
 * Moves products, customers and suppliers between the database and Excel workbooks, one sheet per
 * entity. Each entity has a column table that drives three paths. Export fetches records from the
 * data-transfer service and writes them as rows under those columns. The template writes the same
 * columns with no rows. Import reads the sheet back against the same table, copies reader errors
 * onto typed import rows and hands the whole list to the service with a commit flag. Every file
 * carries the same guide text, and each export is logged through the service after its workbook is
 * built.
 */
using ElsaNix.Web.Application.Dtos.Import;
using ElsaNix.Web.Application.Excel;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Import;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

/// <summary>
/// تبادل اطلاعات با اکسل برای کالاها، مشتری‌ها و تأمین‌کننده‌ها.
/// فرمت ستون‌های ورود همان ستون‌های خروجی است؛ هدرها فارسی‌اند.
/// </summary>
public class DataTransferFacade : IDataTransferFacade {
    /// <summary>
    /// Supplies the export queries, the export log and the import logic; this class only shapes
    /// rows for it.
    /// </summary>
    private readonly IDataTransferService _service;
    /// <summary>
    /// Used here only to look up per-branch stock for the product export.
    /// </summary>
    private readonly IProductService _products;

    /// <summary>
    /// The same constant is passed to both Write and Read for each entity, so exported, template
    /// and imported sheets share one name.
    /// </summary>
    private const string ProductsSheet = "کالاها";
    private const string CustomersSheet = "مشتری‌ها";
    private const string SuppliersSheet = "تأمین‌کننده‌ها";
    /// <summary>
    /// Passed to ExcelSheet.Read as the row limit and also shown in the guide text, so the stated
    /// limit and the applied one come from one value.
    /// </summary>
    private const int MaxRows = 5000;
    /// <summary>
    /// Interpolated into the guide text that every exported and template file carries.
    /// </summary>
    private const long MaxMegabytes = 5;

    public DataTransferFacade(IDataTransferService service, IProductService products) {
        _service = service;
        _products = products;
    }

    #region کالا

    /// <summary>
    /// راهنمای مشترک همه‌ی فایل‌ها.
    /// </summary>
    private static readonly string[] CommonGuide = {
        "سطر اول عنوان ستون‌هاست؛ ترتیب ستون‌ها مهم نیست و ستون‌های اختیاری را می‌توانید حذف کنید.",
        "ستون‌های ستاره‌دار (*) الزامی‌اند. خانه‌ی خالی یعنی «مقدار فعلی تغییر نکند».",
        "قبل از ثبت، پیش‌نمایش همه‌ی ردیف‌ها را بررسی می‌کند؛ اگر حتی یک ردیف خطا داشته باشد هیچ چیز ثبت نمی‌شود.",
        "اعداد را می‌توانید با رقم فارسی یا انگلیسی و با جداکننده‌ی هزارگان بنویسید. مبلغ‌ها به ریال است.",
        $"هر فایل حداکثر {MaxRows} ردیف و {MaxMegabytes} مگابایت."
    };

    /// <summary>
    /// Column order here is the cell order of each exported row: ExportProductsAsync builds a
    /// nine-value array in exactly this order, so adding, removing or moving a column needs the
    /// same change there. Import instead reads values by the first argument, the key such as
    /// "price", so keys must stay unique in this table and match the names used in
    /// ImportProductsAsync.
    /// </summary>
    private static readonly ExcelColumn[] ProductColumns =
        [
            new("barcode", "بارکد", ExcelKind.Text,
                "کلید کالا: اگر کالایی با این بارکد هست ویرایش می‌شود، وگرنه کالای جدید ساخته می‌شود.",
                20, true, true, false),
            new("name", "نام کالا", ExcelKind.Text, "برای کالای جدید الزامی (حداکثر ۱۵۰ کاراکتر).", 34),
            new("price", "قیمت فروش (ریال)", ExcelKind.Money,
                "برای کالای جدید الزامی؛ صفر یا بیشتر.", 18),
            new("purchasePrice", "قیمت خرید (ریال)", ExcelKind.Money,
                "برای کالای جدید الزامی و بیشتر از صفر.", 18),
            new("category", "دسته‌بندی", ExcelKind.Text,
                "عنوان دسته؛ اگر نباشد یک دسته‌ی جدید (سطح اول) ساخته می‌شود.", 20),
            new("taxExempt", "معاف از مالیات", ExcelKind.YesNo,
                "«بله» یا «خیر»؛ خالی برای کالای جدید یعنی «خیر».", 14),
            new("description", "توضیحات", ExcelKind.Text,
                "اختیاری (حداکثر ۵۰۰ کاراکتر).", 30),
            new("stock", "موجودی", ExcelKind.Integer,
                "فقط برای کالای جدید: موجودی اولیه در شعبه‌ی شما. موجودی کالای موجود از اکسل تغییر نمی‌کند (فاکتور خرید یا تنظیم موجودی).",
                12),
            new("minStock", "حداقل موجودی", ExcelKind.Integer,
                "اختیاری: گزارش کم‌موجودی کالا را وقتی موجودی شعبه به این عدد یا کمتر برسد نشان می‌دهد. خالی = پیش‌فرض گزارش (یا مقدار فعلی).",
                14)
        ];

    public async Task<byte[]> ExportProductsAsync(RequestScopeModel scope, int? branchId, CancellationToken ct = default) {
        var products = await _service.GetProductsForExportAsync(ct);
        // Stock is fetched in one call for all exported product ids, within the caller's scope and
        // the optional branch; a product missing from the result gets the value type's default
        // through GetValueOrDefault rather than an exception.
        var stock = await _products.GetBranchStockAsync(products.Select(p => p.Id).ToList(), scope, branchId, ct);
        // Each row is an object array aligned with ProductColumns: stock is the eighth cell and
        // MinStock the ninth. A product without a category yields a null cell through
        // Category?.Title.
        byte[] file = ExcelSheet.Write(ProductsSheet, ProductColumns,
            products.Select(p => new object?[] {
                p.Barcode, p.Name, p.Price, p.PurchasePrice, p.Category?.Title,
                p.TaxExempt, p.Description, stock.GetValueOrDefault(p.Id), p.MinStock
            }),
            CommonGuide);
        // Logged only after the workbook has been written, so a failed write records no export;
        // the count is the number of products fetched, one per data row.
        await _service.LogExportAsync("Product", products.Count, ct);
        return file;
    }

    /// <summary>
    /// Same sheet and columns as the export with an empty row sequence, giving a header-only file
    /// in the exact import format.
    /// </summary>
    public byte[] ProductTemplate() => ExcelSheet.Write(ProductsSheet, ProductColumns, [], CommonGuide);

    public async Task<ImportResultDto> ImportProductsAsync(Stream file, bool commit, RequestScopeModel scope,
        CancellationToken ct = default) {
        // ToList reads and maps the whole sheet before the service is called, so the service
        // receives a complete list. Each import row keeps the reader's row number and takes its
        // values by the same keys as ProductColumns.
        var rows = ExcelSheet.Read(file, ProductsSheet, ProductColumns, MaxRows)
            .Select(r => WithErrors(r, new ProductImportRow {
                RowNumber = r.RowNumber,
                Barcode = r.Text("barcode"),
                Name = r.Text("name"),
                Price = r.Money("price"),
                PurchasePrice = r.Money("purchasePrice"),
                Category = r.Text("category"),
                TaxExempt = r.YesNo("taxExempt"),
                Description = r.Text("description"),
                MinStock = r.Integer("minStock"),
                Stock = r.Integer("stock")
            }))
            .ToList();
        // The commit flag is passed straight through; whether rows are saved is decided by the
        // service, and its result is mapped to the returned DTO.
        var model = await _service.ImportProductsAsync(rows, commit, scope, ct);
        return model.ToDto();
    }
    #endregion

    #region مشتری

    /// <summary>ستون‌های فایل مشتری.</summary>
    private static readonly ExcelColumn[] CustomerColumns =
        [
            new("id", "کد", ExcelKind.Integer,
                "کد مشتری در فروش‌آرا (در فایل خروجی پر است). خالی: با موبایل پیدا می‌شود، وگرنه مشتری جدید.",
                10),
            new("fullName", "نام", ExcelKind.Text, "برای مشتری جدید الزامی (حداکثر ۲۰۰ کاراکتر).", 28, Required: true),
            new("mobile", "موبایل", ExcelKind.Text, "۱۱ رقم و با ۰۹ (مثل 09121234567)؛ تکراری نباشد.", 16,
                false, true, false),
            new("nationalId", "کد ملی", ExcelKind.Text, "اختیاری.", 14, false, true, false),
            new("address", "آدرس", ExcelKind.Text, "اختیاری.", 40),
            new("balance", "مانده‌ی حساب (ریال)", ExcelKind.Money,
                "فقط برای اطلاع (مثبت = بدهکار، منفی = بستانکار)؛ در ورود نادیده گرفته می‌شود.", 20,
                false, false, true)
        ];

    public async Task<byte[]> ExportCustomersAsync(CancellationToken ct = default) {
        var customers = await _service.GetCustomersForExportAsync(ct);
        // The six values follow CustomerColumns order; Balance comes from the export query
        // alongside each customer and has no counterpart on the import side.
        byte[] file = ExcelSheet.Write(CustomersSheet, CustomerColumns,
            customers.Select(x => new object?[] {
                x.Customer.Id, x.Customer.FullName, x.Customer.Mobile, x.Customer.NationalId, x.Customer.Address,
                x.Balance
            }),
            CommonGuide);
        // Logged after the file is built, with the count of customers exported.
        await _service.LogExportAsync("Customer", customers.Count, ct);
        return file;
    }

    public byte[] CustomerTemplate() => ExcelSheet.Write(CustomersSheet, CustomerColumns, [], CommonGuide);

    public async Task<ImportResultDto> ImportCustomersAsync(Stream file, bool commit, CancellationToken ct = default) {
        // The balance column is never read here, so edits to it have no effect on import; Id is
        // read as an integer next to the text fields.
        var rows = ExcelSheet.Read(file, CustomersSheet, CustomerColumns, MaxRows)
            .Select(r => WithErrors(r, new CustomerImportRow {
                RowNumber = r.RowNumber,
                Id = r.Integer("id"),
                FullName = r.Text("fullName"),
                Mobile = r.Text("mobile"),
                NationalId = r.Text("nationalId"),
                Address = r.Text("address")
            }))
            .ToList();
        var model = await _service.ImportCustomersAsync(rows, commit, ct);
        return model.ToDto();
    }
    #endregion

    #region تأمین‌کننده

    /// <summary>ستون‌های فایل تأمین‌کننده.</summary>
    private static readonly ExcelColumn[] SupplierColumns =
        [
            new("id", "کد", ExcelKind.Integer,
                "کد تأمین‌کننده در فروش‌آرا (در فایل خروجی پر است). خالی: با نام پیدا می‌شود، وگرنه تأمین‌کننده‌ی جدید.",
                10),
            new("name", "نام", ExcelKind.Text, "الزامی و تکراری‌نشدنی (حداکثر ۲۰۰ کاراکتر).", 28, Required: true),
            new("mobile", "تلفن", ExcelKind.Text, "فقط رقم (ثابت یا همراه).", 16, false, true, false),
            new("nationalId", "کد ملی / شناسه‌ی اقتصادی", ExcelKind.Text, "فقط رقم، اختیاری.", 20,
                false, true, false),
            new("address", "آدرس", ExcelKind.Text, "اختیاری.", 40),
            new("note", "توضیحات", ExcelKind.Text, "اختیاری (حداکثر ۵۰۰ کاراکتر).", 30),
            new("balance", "مانده‌ی حساب (ریال)", ExcelKind.Money,
                "فقط برای اطلاع (مثبت = ما بدهکاریم، منفی = او بدهکار است)؛ در ورود نادیده گرفته می‌شود.", 20,
                false, false, true)
        ];

    public async Task<byte[]> ExportSuppliersAsync(CancellationToken ct = default) {
        var suppliers = await _service.GetSuppliersForExportAsync(ct);
        // Seven values in SupplierColumns order, with Note before Balance; a mismatch would shift
        // every later cell under the wrong header.
        byte[] file = ExcelSheet.Write(SuppliersSheet, SupplierColumns,
            suppliers.Select(x => new object?[] {
                x.Supplier.Id, x.Supplier.Name, x.Supplier.Mobile, x.Supplier.NationalId,
                x.Supplier.Address, x.Supplier.Note, x.Balance
            }),
            CommonGuide);
        await _service.LogExportAsync("Supplier", suppliers.Count, ct);
        return file;
    }

    public byte[] SupplierTemplate() => ExcelSheet.Write(SuppliersSheet, SupplierColumns, [], CommonGuide);

    public async Task<ImportResultDto> ImportSuppliersAsync(Stream file, bool commit, CancellationToken ct = default) {
        // As with customers, the balance column is not read; Note is the only field beyond the
        // customer set.
        var rows = ExcelSheet.Read(file, SuppliersSheet, SupplierColumns, MaxRows)
            .Select(r => WithErrors(r, new SupplierImportRow {
                RowNumber = r.RowNumber,
                Id = r.Integer("id"),
                Name = r.Text("name"),
                Mobile = r.Text("mobile"),
                NationalId = r.Text("nationalId"),
                Address = r.Text("address"),
                Note = r.Text("note")
            }))
            .ToList();
        var model = await _service.ImportSuppliersAsync(rows, commit, ct);
        return model.ToDto();
    }
    #endregion

    /// <summary>
    /// خطاهای خوانندهٔ فایل به مدل سطر با فیلدهای سمت منطق کسب‌وکار منتقل می‌شوند.
    /// </summary>
    private static T WithErrors<T>(ExcelRow source, T row) where T : ImportRow {
        // Appends the reader's errors to the row's own list and returns the same instance, which
        // lets it sit inside the Select projection so reader errors travel with the row to the
        // service.
        row.Errors.AddRange(source.Errors);
        return row;
    }
}
