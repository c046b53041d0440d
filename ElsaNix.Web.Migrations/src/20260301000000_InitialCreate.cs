using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ElsaNix.Web.Migrations.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EnsureSchema creates a schema only if it is missing, and each schema must exist
            // before any CreateTable that names it. Security holds users, roles, refresh tokens,
            // user emails and AlertSeen.
            migrationBuilder.EnsureSchema(
                name: "Security");

            // Audit holds only the AuditLogs table.
            migrationBuilder.EnsureSchema(
                name: "Audit");

            // Org holds Sellers, Branches, Licenses and LicenseClock.
            migrationBuilder.EnsureSchema(
                name: "Org");

            // Inventory holds categories, products, per-branch stock, stock movements and catalog
            // images.
            migrationBuilder.EnsureSchema(
                name: "Inventory");

            // Sales holds customers and their transactions, invoices with their items and
            // payments, sale returns, invoice sequences and online order requests.
            migrationBuilder.EnsureSchema(
                name: "Sales");

            // The Identity annotation makes Id an IDENTITY column that starts at 1 and steps by 1.
            // UserId has no foreign key and no index, so the database accepts ids that match no
            // user and never blocks deleting a user over these rows. Nothing makes the pair
            // (UserId, Key) unique, so the same pair can be stored twice.
            migrationBuilder.CreateTable(
                name: "AlertSeen",
                schema: "Security",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    Key = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                    SeenAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertSeen", x => x.Id);
                });

            // Id is bigint here, unlike the int keys elsewhere, so this table can grow past int's
            // limit of 2,147,483,647 rows. UserId and BranchId have no foreign keys, so audit rows
            // neither block deleting a user or branch nor become invalid afterwards. Only
            // OccurredAtUtc and Action are required; every other column may be null.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                schema: "Audit",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OccurredAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    BranchId = table.Column<int>(type: "int", nullable: true),
                    EntityType = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    EntityId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    EntityLabel = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Changes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Ip = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    UserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Action = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // There is no identity column; the key is the pair (OwnerType, OwnerId), so each pair
            // has at most one image row and inserting a second one fails with a key violation.
            // OwnerType is a tinyint, so it holds 0 to 255. OwnerId has no foreign key, so the
            // database does not check it against any table.
            migrationBuilder.CreateTable(
                name: "CatalogImages",
                schema: "Inventory",
                columns: table => new
                {
                    OwnerType = table.Column<byte>(type: "tinyint", nullable: false),
                    OwnerId = table.Column<int>(type: "int", nullable: false),
                    Data = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // In SQL Server the primary key is clustered by default, and OwnerType is its
                    // leading column, so rows are ordered by OwnerType first.
                    table.PrimaryKey("PK_CatalogImages", x => new { x.OwnerType, x.OwnerId });
                });

            // Title is required and limited to 150 characters. ParentId is nullable, so a
            // top-level category stores null there. ImageUpdatedAtUtc is a nullable time stamp
            // kept on the category row, while image bytes can live in CatalogImages.
            migrationBuilder.CreateTable(
                name: "Categories",
                schema: "Inventory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Title = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ImageUpdatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ParentId = table.Column<int>(type: "int", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Categories", x => x.Id);
                    // The self-reference can be declared inside this CreateTable because its
                    // target is the table itself. With Restrict, deleting a category fails while
                    // any child's ParentId still points at it, so children must be moved or
                    // removed first.
                    table.ForeignKey(
                        name: "FK_Categories_Categories_ParentId",
                        column: x => x.ParentId,
                        principalSchema: "Inventory",
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // FullName is required and limited to 200 characters. Mobile and NationalId have no
            // unique index, so two customers may share them. IsDefault is a plain bit, and nothing
            // in the schema stops several rows from setting it.
            migrationBuilder.CreateTable(
                name: "Customers",
                schema: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FullName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Mobile = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    NationalId = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Address = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // The key is the triple (SellerId, BranchId, Year), with no identity and no foreign
            // keys, so the table holds one LastNo counter per seller, branch and year. For
            // example, seller 1 at branch 2 gets one row per year, and inserting the same triple
            // again fails with a key violation.
            migrationBuilder.CreateTable(
                name: "InvoiceSequences",
                schema: "Sales",
                columns: table => new
                {
                    SellerId = table.Column<int>(type: "int", nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
                    Year = table.Column<int>(type: "int", nullable: false),
                    LastNo = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // SellerId leads the clustered key, so a lookup by the full triple reads one
                    // row straight from the key.
                    table.PrimaryKey("PK_InvoiceSequences", x => new { x.SellerId, x.BranchId, x.Year });
                });

            // The table has three required columns beside the identity Id, and nothing in the
            // schema limits how many rows it holds.
            migrationBuilder.CreateTable(
                name: "LicenseClock",
                schema: "Org",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TrialDays = table.Column<int>(type: "int", nullable: false),
                    TrialStartedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastSeenUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseClock", x => x.Id);
                });

            // LicenseId is required and limited to 64 characters but has no unique index, so the
            // same LicenseId can be stored more than once. Content is nvarchar(max).
            // ImportedByUserId has no foreign key to Users. ActivationCode and StoppedUtc are
            // nullable.
            migrationBuilder.CreateTable(
                name: "Licenses",
                schema: "Org",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    LicenseId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Content = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ImportedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ImportedByUserId = table.Column<int>(type: "int", nullable: true),
                    ActivationCode = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    StoppedUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Licenses", x => x.Id);
                });

            // Id is a uniqueidentifier with no identity, so its value is supplied at insert rather
            // than by the database. Time columns are datetimeoffset here, unlike the datetime2
            // used elsewhere, so they keep their UTC offset. Money columns are decimal(18,2).
            // ItemsJson and HistoryJson are required nvarchar(max) text. InvoiceId and
            // LinkedReturnId have no foreign keys. Version is a plain int rather than a
            // rowversion, so the database never changes it on its own.
            migrationBuilder.CreateTable(
                name: "OnlineOrderRequests",
                schema: "Sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CaseId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Discount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Delivery = table.Column<int>(type: "int", nullable: false),
                    DeliveryCharge = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DeliveryAddress = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    BuyerPhone = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    ItemsJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    HistoryJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ExpiresUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    InvoiceId = table.Column<int>(type: "int", nullable: true),
                    TrackingCode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    GatewayAuthority = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    GatewayRedirectUrl = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    GatewayReference = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    PaidUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    AuditCode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    LinkedReturnId = table.Column<int>(type: "int", nullable: true),
                    RefundAttemptBy = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    RefundLeaseUntil = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RefundCompletedUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ResolvedBy = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Version = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OnlineOrderRequests", x => x.Id);
                });

            // Name is limited to 50 characters and has no unique index, so the database accepts
            // two roles with the same name.
            migrationBuilder.CreateTable(
                name: "Roles",
                schema: "Security",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            // TaxPercent, DutyPercent and CashierMaxDiscountPercent are decimal(18,2), so rates
            // keep two decimal places. Alert switches, the SMTP settings, the digest hour and the
            // last email error are all stored on the seller row. SmtpPort, EmailDigestHour and
            // AlertChequeDays are required ints, so every seller row stores a value for each. Logo
            // is stored as varbinary(max) together with its content type and update time.
            migrationBuilder.CreateTable(
                name: "Sellers",
                schema: "Org",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    TaxPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DutyPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Logo = table.Column<byte[]>(type: "varbinary(max)", maxLength: 307200, nullable: true),
                    LogoContentType = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    LogoUpdatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CashierMaxDiscountPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AlertChequesEnabled = table.Column<bool>(type: "bit", nullable: false),
                    AlertChequeDays = table.Column<int>(type: "int", nullable: false),
                    AlertLowStockEnabled = table.Column<bool>(type: "bit", nullable: false),
                    AlertBackupEnabled = table.Column<bool>(type: "bit", nullable: false),
                    EmailEnabled = table.Column<bool>(type: "bit", nullable: false),
                    SmtpHost = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    SmtpPort = table.Column<int>(type: "int", nullable: false),
                    SmtpSsl = table.Column<bool>(type: "bit", nullable: false),
                    SmtpUserName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    EmailFrom = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true),
                    EmailPublicUrl = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    EmailBackupKey = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: true),
                    EmailDigestHour = table.Column<int>(type: "int", nullable: false),
                    EmailLastError = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    EmailLastErrorUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sellers", x => x.Id);
                });

            // Price is decimal(18,2), while PurchasePrice and PurchasePriceAvg are decimal(18,4),
            // so costs keep four decimal places (such as 1234.5678) where the sale price keeps
            // two. Barcode is nullable, limited to 50 characters and not unique in this schema.
            // MinStock and CategoryId are nullable.
            migrationBuilder.CreateTable(
                name: "Products",
                schema: "Inventory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    Barcode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Price = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PurchasePrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PurchasePriceAvg = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    TaxExempt = table.Column<bool>(type: "bit", nullable: false),
                    MinStock = table.Column<int>(type: "int", nullable: true),
                    ImageUpdatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CategoryId = table.Column<int>(type: "int", nullable: true),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Products", x => x.Id);
                    // With Restrict, a category cannot be deleted while products still reference
                    // it. Products whose CategoryId is null are not checked at all.
                    table.ForeignKey(
                        name: "FK_Products_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalSchema: "Inventory",
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Kind and Method are required ints. The cheque columns (DueDate, ChequeStatus,
            // ChequeStatusAt) are nullable, the same shape InvoicePayments uses. SellerId and
            // BranchId have no foreign keys. CreatedAt is required and is separate from the
            // nullable CreatedDateTime audit column.
            migrationBuilder.CreateTable(
                name: "CustomerTransactions",
                schema: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    SellerId = table.Column<int>(type: "int", nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
                    Kind = table.Column<int>(type: "int", nullable: false),
                    Method = table.Column<int>(type: "int", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    BankName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    DueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ChequeStatus = table.Column<int>(type: "int", nullable: true),
                    ChequeStatusAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Note = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerTransactions", x => x.Id);
                    // A customer that still has transactions cannot be deleted, because the delete
                    // fails on this constraint.
                    table.ForeignKey(
                        name: "FK_CustomerTransactions_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "Sales",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // InvoiceNo is required and limited to 40 characters, with no unique index in this
            // migration. Every figure is stored rather than derived, each as decimal(18,2):
            // TotalPrice, ItemsDiscount, Discount, the tax and duty percents and amounts,
            // DeliveryCharge, Payable and RefundedAmount. VoidedAt is nullable. SellerId and
            // BranchId have no foreign keys.
            migrationBuilder.CreateTable(
                name: "Invoices",
                schema: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InvoiceNo = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    SellerId = table.Column<int>(type: "int", nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
                    CustomerId = table.Column<int>(type: "int", nullable: true),
                    ClientInvoiceId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    TotalPrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ItemsDiscount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Discount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DutyPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DutyAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DeliveryCharge = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Payable = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RefundedAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    VoidedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Invoices", x => x.Id);
                    // CustomerId is nullable, so an invoice without a customer passes this check.
                    // A customer that has invoices cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Invoices_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "Sales",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after Sellers because of the SellerId foreign key. Name is limited to 150
            // characters and Address to 500, the same limits the branch DTOs carry as plain
            // strings.
            migrationBuilder.CreateTable(
                name: "Branches",
                schema: "Org",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SellerId = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    Address = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Branches", x => x.Id);
                    // A seller cannot be deleted while any branch still references it, so its
                    // branches must be removed first.
                    table.ForeignKey(
                        name: "FK_Branches_Sellers_SellerId",
                        column: x => x.SellerId,
                        principalSchema: "Org",
                        principalTable: "Sellers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Qty is a required int and Reason is a required int. RefId is nullable with no
            // foreign key, so the database does not check what it points at. SellerId and BranchId
            // also carry no foreign keys.
            migrationBuilder.CreateTable(
                name: "InventoryTransactions",
                schema: "Inventory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    Qty = table.Column<int>(type: "int", nullable: false),
                    SellerId = table.Column<int>(type: "int", nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
                    Reason = table.Column<int>(type: "int", nullable: false),
                    RefId = table.Column<int>(type: "int", nullable: true),
                    OccurredAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryTransactions", x => x.Id);
                    // A product that has stock movements cannot be deleted.
                    table.ForeignKey(
                        name: "FK_InventoryTransactions_Products_ProductId",
                        column: x => x.ProductId,
                        principalSchema: "Inventory",
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "InvoiceItems",
                schema: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InvoiceId = table.Column<int>(type: "int", nullable: false),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    Qty = table.Column<int>(type: "int", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    UnitCost = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Discount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LineTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DutyAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceItems", x => x.Id);
                    // There is no cascade here, so deleting an invoice fails until its lines are
                    // removed.
                    table.ForeignKey(
                        name: "FK_InvoiceItems_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalSchema: "Sales",
                        principalTable: "Invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A product that appears on any invoice line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_InvoiceItems_Products_ProductId",
                        column: x => x.ProductId,
                        principalSchema: "Inventory",
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row is one payment of one invoice. Method is a required int. The cheque columns
            // (DueDate, ChequeStatus, ChequeStatusAt) are nullable, and there are no audit
            // columns.
            migrationBuilder.CreateTable(
                name: "InvoicePayments",
                schema: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InvoiceId = table.Column<int>(type: "int", nullable: false),
                    Method = table.Column<int>(type: "int", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    BankName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    DueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ChequeStatus = table.Column<int>(type: "int", nullable: true),
                    ChequeStatusAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoicePayments", x => x.Id);
                    // An invoice that still has payment rows cannot be deleted.
                    table.ForeignKey(
                        name: "FK_InvoicePayments_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalSchema: "Sales",
                        principalTable: "Invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ReturnNo is required and limited to 40 characters. IsVoid is a required bit.
            // RefundMethod is a required int column, so every stored return row holds a method
            // value even though the request DTOs allow it to be left out.
            migrationBuilder.CreateTable(
                name: "SaleReturns",
                schema: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ReturnNo = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    InvoiceId = table.Column<int>(type: "int", nullable: false),
                    SellerId = table.Column<int>(type: "int", nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
                    IsVoid = table.Column<bool>(type: "bit", nullable: false),
                    Reason = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RefundMethod = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CreatedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedByIp = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ModifiedByUserAgent = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModifiedByUserId = table.Column<int>(type: "int", nullable: true),
                    ModifiedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SaleReturns", x => x.Id);
                    // An invoice that has returns cannot be deleted.
                    table.ForeignKey(
                        name: "FK_SaleReturns_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalSchema: "Sales",
                        principalTable: "Invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row is the quantity of one product at one branch; the unique index created
            // later allows only one row per pair. ReservedOnlineQty has a database default of 0,
            // so an insert that omits it stores 0. RowVersion is a SQL Server rowversion that
            // changes on every write to the row. Because it is marked rowVersion, EF adds it to
            // the WHERE clause of updates, so when two edits race on the same row the later one
            // fails with a concurrency error instead of overwriting the first.
            migrationBuilder.CreateTable(
                name: "Stocks",
                schema: "Inventory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
                    Qty = table.Column<int>(type: "int", nullable: false),
                    ReservedOnlineQty = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Stocks", x => x.Id);
                    // A branch that has stock rows cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Stocks_Branches_BranchId",
                        column: x => x.BranchId,
                        principalSchema: "Org",
                        principalTable: "Branches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A product that has stock rows cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Stocks_Products_ProductId",
                        column: x => x.ProductId,
                        principalSchema: "Inventory",
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // UserName is required and limited to 100 characters, with no unique index here.
            // PasswordHash is nvarchar(max). AccessFailedCount and TokenVersion are required ints,
            // and LockoutEndUtc is nullable. SellerId and BranchId are nullable, so a user can
            // exist with no seller or branch.
            migrationBuilder.CreateTable(
                name: "Users",
                schema: "Security",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "bit", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "int", nullable: false),
                    LockoutEndUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    TokenVersion = table.Column<int>(type: "int", nullable: false),
                    SellerId = table.Column<int>(type: "int", nullable: true),
                    BranchId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                    // A branch that users still reference cannot be deleted; users whose BranchId
                    // is null are not checked.
                    table.ForeignKey(
                        name: "FK_Users_Branches_BranchId",
                        column: x => x.BranchId,
                        principalSchema: "Org",
                        principalTable: "Branches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A seller that users still reference cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Users_Sellers_SellerId",
                        column: x => x.SellerId,
                        principalSchema: "Org",
                        principalTable: "Sellers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row ties a return header to the sold line it reverses. It copies that line's
            // UnitPrice, UnitCost (four decimal places), Discount, TaxAmount and DutyAmount, and
            // stores the line's Amount. ProductId has no foreign key of its own.
            migrationBuilder.CreateTable(
                name: "SaleReturnItems",
                schema: "Sales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SaleReturnId = table.Column<int>(type: "int", nullable: false),
                    InvoiceItemId = table.Column<int>(type: "int", nullable: false),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    Qty = table.Column<int>(type: "int", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    UnitCost = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Discount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DutyAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SaleReturnItems", x => x.Id);
                    // Every returned line must name an existing invoice line, and that invoice
                    // line cannot be deleted while returns reference it.
                    table.ForeignKey(
                        name: "FK_SaleReturnItems_InvoiceItems_InvoiceItemId",
                        column: x => x.InvoiceItemId,
                        principalSchema: "Sales",
                        principalTable: "InvoiceItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A return header cannot be deleted while it still has lines.
                    table.ForeignKey(
                        name: "FK_SaleReturnItems_SaleReturns_SaleReturnId",
                        column: x => x.SaleReturnId,
                        principalSchema: "Sales",
                        principalTable: "SaleReturns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // TokenHash is required and limited to 128 characters, the same limit as
            // ReplacedByTokenHash. CreatedUtc and ExpiresUtc are required, and RevokedUtc is
            // nullable. TokenHash has no unique index here.
            migrationBuilder.CreateTable(
                name: "RefreshTokens",
                schema: "Security",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    TokenHash = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ExpiresUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RevokedUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ReplacedByTokenHash = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RefreshTokens", x => x.Id);
                    // A user who has refresh tokens cannot be deleted.
                    table.ForeignKey(
                        name: "FK_RefreshTokens_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "Security",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // UserId is both the primary key and the foreign key to Users, so each user has at
            // most one row and the link is one-to-one. Address is nullable and limited to 254
            // characters. The two flags are required bits.
            migrationBuilder.CreateTable(
                name: "UserEmails",
                schema: "Security",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "int", nullable: false),
                    Address = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true),
                    DigestEnabled = table.Column<bool>(type: "bit", nullable: false),
                    BackupEnabled = table.Column<bool>(type: "bit", nullable: false),
                    UnsubscribeToken = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    LastDigestDate = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserEmails", x => x.UserId);
                    // A user who has an email row cannot be deleted.
                    table.ForeignKey(
                        name: "FK_UserEmails_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "Security",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A join table between users and roles with no columns beyond the two ids.
            migrationBuilder.CreateTable(
                name: "UserRoles",
                schema: "Security",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "int", nullable: false),
                    RoleId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stores each (UserId, RoleId) pair at most once; inserting
                    // (5, 2) a second time fails. Because UserId leads the key, lookups by user
                    // use the key itself, which is why only RoleId gets its own index later.
                    table.PrimaryKey("PK_UserRoles", x => new { x.UserId, x.RoleId });
                    // A role that is assigned to any user cannot be deleted.
                    table.ForeignKey(
                        name: "FK_UserRoles_Roles_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "Security",
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A user who holds any role cannot be deleted.
                    table.ForeignKey(
                        name: "FK_UserRoles_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "Security",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQL Server does not index foreign-key columns on its own, so these indexes do that
            // job. They speed up joins and the checks each Restrict delete runs against the child
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_Branches_SellerId",
                schema: "Org",
                table: "Branches",
                column: "SellerId");

            // Serves the lookup of a category's children and the Restrict check when a parent is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Categories_ParentId",
                schema: "Inventory",
                table: "Categories",
                column: "ParentId");

            // Serves the lookup of one customer's transactions.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerTransactions_CustomerId",
                schema: "Sales",
                table: "CustomerTransactions",
                column: "CustomerId");

            // Serves the lookup of one product's stock movements.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryTransactions_ProductId",
                schema: "Inventory",
                table: "InventoryTransactions",
                column: "ProductId");

            // Serves loading an invoice's lines.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceItems_InvoiceId",
                schema: "Sales",
                table: "InvoiceItems",
                column: "InvoiceId");

            // Serves the Restrict check when a product is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceItems_ProductId",
                schema: "Sales",
                table: "InvoiceItems",
                column: "ProductId");

            // Serves loading an invoice's payments.
            migrationBuilder.CreateIndex(
                name: "IX_InvoicePayments_InvoiceId",
                schema: "Sales",
                table: "InvoicePayments",
                column: "InvoiceId");

            // The filter leaves NULL rows out of the index, so any number of invoices may have a
            // null ClientInvoiceId while two equal Guids are rejected. Without the filter, a SQL
            // Server unique index would allow only one NULL. A repeated insert with the same Guid
            // fails with a unique-index violation rather than creating a second invoice.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ClientInvoiceId",
                schema: "Sales",
                table: "Invoices",
                column: "ClientInvoiceId",
                unique: true,
                filter: "[ClientInvoiceId] IS NOT NULL");

            // Serves loading a customer's invoices and the Restrict check on customer delete.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_CustomerId",
                schema: "Sales",
                table: "Invoices",
                column: "CustomerId");

            // Serves listing a category's products.
            migrationBuilder.CreateIndex(
                name: "IX_Products_CategoryId",
                schema: "Inventory",
                table: "Products",
                column: "CategoryId");

            // Serves loading a user's refresh tokens.
            migrationBuilder.CreateIndex(
                name: "IX_RefreshTokens_UserId",
                schema: "Security",
                table: "RefreshTokens",
                column: "UserId");

            // Serves the check that sums earlier returns against one sold line.
            migrationBuilder.CreateIndex(
                name: "IX_SaleReturnItems_InvoiceItemId",
                schema: "Sales",
                table: "SaleReturnItems",
                column: "InvoiceItemId");

            // Serves loading a return's lines.
            migrationBuilder.CreateIndex(
                name: "IX_SaleReturnItems_SaleReturnId",
                schema: "Sales",
                table: "SaleReturnItems",
                column: "SaleReturnId");

            // Serves loading an invoice's returns.
            migrationBuilder.CreateIndex(
                name: "IX_SaleReturns_InvoiceId",
                schema: "Sales",
                table: "SaleReturns",
                column: "InvoiceId");

            // Covers the BranchId foreign key. No separate ProductId index is made, because the
            // unique index below already starts with ProductId.
            migrationBuilder.CreateIndex(
                name: "IX_Stocks_BranchId",
                schema: "Inventory",
                table: "Stocks",
                column: "BranchId");

            // Allows at most one stock row per product and branch. For example, a second row for
            // product 7 at branch 3 is rejected, so quantity changes must update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_Stocks_ProductId_BranchId",
                schema: "Inventory",
                table: "Stocks",
                columns: new[] { "ProductId", "BranchId" },
                unique: true);

            // Serves the lookup of users who hold a role, and the Restrict check when a role is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_UserRoles_RoleId",
                schema: "Security",
                table: "UserRoles",
                column: "RoleId");

            // Covers the BranchId foreign key on Users.
            migrationBuilder.CreateIndex(
                name: "IX_Users_BranchId",
                schema: "Security",
                table: "Users",
                column: "BranchId");

            // Covers the SellerId foreign key on Users.
            migrationBuilder.CreateIndex(
                name: "IX_Users_SellerId",
                schema: "Security",
                table: "Users",
                column: "SellerId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops tables that hold foreign keys before the tables they point at, starting
            // with tables nothing references, such as AlertSeen and AuditLogs. Dropping a table
            // also drops its indexes and its own constraints. The five schemas created in Up stay
            // in place.
            migrationBuilder.DropTable(
                name: "AlertSeen",
                schema: "Security");

            migrationBuilder.DropTable(
                name: "AuditLogs",
                schema: "Audit");

            migrationBuilder.DropTable(
                name: "CatalogImages",
                schema: "Inventory");

            // Dropped before Customers, which it references.
            migrationBuilder.DropTable(
                name: "CustomerTransactions",
                schema: "Sales");

            // Dropped before Products, which it references.
            migrationBuilder.DropTable(
                name: "InventoryTransactions",
                schema: "Inventory");

            // Dropped before Invoices, which it references.
            migrationBuilder.DropTable(
                name: "InvoicePayments",
                schema: "Sales");

            migrationBuilder.DropTable(
                name: "InvoiceSequences",
                schema: "Sales");

            migrationBuilder.DropTable(
                name: "LicenseClock",
                schema: "Org");

            migrationBuilder.DropTable(
                name: "Licenses",
                schema: "Org");

            migrationBuilder.DropTable(
                name: "OnlineOrderRequests",
                schema: "Sales");

            // Dropped before Users, which it references.
            migrationBuilder.DropTable(
                name: "RefreshTokens",
                schema: "Security");

            // Dropped before InvoiceItems and SaleReturns, because it references both.
            migrationBuilder.DropTable(
                name: "SaleReturnItems",
                schema: "Sales");

            // Dropped before Products and Branches, because it references both.
            migrationBuilder.DropTable(
                name: "Stocks",
                schema: "Inventory");

            // Dropped before Users, since its key is also a foreign key to Users.
            migrationBuilder.DropTable(
                name: "UserEmails",
                schema: "Security");

            // Dropped before Roles and Users, because it references both.
            migrationBuilder.DropTable(
                name: "UserRoles",
                schema: "Security");

            // Can go only after SaleReturnItems is gone, and must go before Invoices and Products.
            migrationBuilder.DropTable(
                name: "InvoiceItems",
                schema: "Sales");

            // Can go only after SaleReturnItems is gone, and must go before Invoices.
            migrationBuilder.DropTable(
                name: "SaleReturns",
                schema: "Sales");

            migrationBuilder.DropTable(
                name: "Roles",
                schema: "Security");

            // Can go only after RefreshTokens, UserEmails and UserRoles are gone, and must go
            // before Branches and Sellers.
            migrationBuilder.DropTable(
                name: "Users",
                schema: "Security");

            // Can go only after Stocks, InventoryTransactions and InvoiceItems are gone, and must
            // go before Categories.
            migrationBuilder.DropTable(
                name: "Products",
                schema: "Inventory");

            // Can go only after InvoiceItems, InvoicePayments and SaleReturns are gone, and must
            // go before Customers.
            migrationBuilder.DropTable(
                name: "Invoices",
                schema: "Sales");

            // Can go only after Stocks and Users are gone, and must go before Sellers.
            migrationBuilder.DropTable(
                name: "Branches",
                schema: "Org");

            // Its self-reference is dropped along with the table, so only Products had to go
            // first.
            migrationBuilder.DropTable(
                name: "Categories",
                schema: "Inventory");

            migrationBuilder.DropTable(
                name: "Customers",
                schema: "Sales");

            // Dropped last because both Branches and Users reference it.
            migrationBuilder.DropTable(
                name: "Sellers",
                schema: "Org");
        }
    }
}
