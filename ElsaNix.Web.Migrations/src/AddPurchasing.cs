/*
 * Creates the Purchasing schema and its core tables: suppliers, purchase invoices with their line
 * items and payments, and a per-supplier transaction table. Up creates Suppliers first, then the
 * tables that reference it, then the two tables that reference PurchaseInvoices. This way each
 * foreign key's target already exists when the constraint is made. The indexes on the foreign key
 * columns come last. Every foreign key uses Restrict, so a referenced row cannot be deleted while
 * dependents remain. Down drops the tables in reverse dependency order and leaves the schema
 * itself in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ElsaNix.Web.Infrastructure.DbContexts;

#nullable disable

namespace ElsaNix.Web.Migrations.Migrations
{
    /// <inheritdoc />
    public partial class AddPurchasing : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EnsureSchema creates the schema only when it is absent, and it must run before any
            // CreateTable that names Purchasing. Down has no matching DropSchema, so the empty
            // schema stays after a rollback.
            migrationBuilder.EnsureSchema(
                name: "Purchasing");

            // Suppliers references no other table, which is why it can be created first. IsDeleted
            // is a non-null bit and DeletedAtUtc is nullable. There is no unique constraint on
            // Name, Mobile or NationalId, so the database accepts duplicate suppliers. The audit
            // columns are all nullable, so rows can be inserted without them.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                schema: "Purchasing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    Mobile = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    NationalId = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Address = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Note = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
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
                    // The only constraint is the primary key. The identity Id is what
                    // PurchaseInvoices and SupplierTransactions point to.
                    table.PrimaryKey("PK_Suppliers", x => x.Id);
                });

            // Each invoice belongs to one supplier through SupplierId. SellerId and BranchId are
            // unconstrained ints. The five money columns are each decimal(18,2), up to
            // 9999999999999999.99, and are stored independently. No computed column or check links
            // SubTotal, Discount, TaxAmount, Payable and ReturnedAmount, so the code that writes
            // an invoice must keep them consistent. ReturnedAmount is non-null with no default, so
            // every insert must supply it.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoices",
                schema: "Purchasing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SupplierId = table.Column<int>(type: "int", nullable: false),
                    SellerId = table.Column<int>(type: "int", nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
                    SupplierInvoiceNo = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    InvoiceDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Discount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Payable = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ReturnedAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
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
                    table.PrimaryKey("PK_PurchaseInvoices", x => x.Id);
                    // With Restrict, deleting a supplier that has invoices fails instead of
                    // cascading to the invoices.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoices_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalSchema: "Purchasing",
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SupplierTransactions links to a supplier only, not to any invoice. Kind, Method and
            // ChequeStatus are stored as ints. Reference, BankName, DueDate, ChequeStatus and
            // ChequeStatusAt are all nullable, and nothing at the database level ties their
            // presence to Method, so a row may carry none of them.
            migrationBuilder.CreateTable(
                name: "SupplierTransactions",
                schema: "Purchasing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SupplierId = table.Column<int>(type: "int", nullable: false),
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
                    table.PrimaryKey("PK_SupplierTransactions", x => x.Id);
                    // Restrict again. A supplier with ledger rows cannot be deleted while those
                    // rows exist.
                    table.ForeignKey(
                        name: "FK_SupplierTransactions_Suppliers_SupplierId",
                        column: x => x.SupplierId,
                        principalSchema: "Purchasing",
                        principalTable: "Suppliers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // UnitPrice and LineTotal keep two decimal places and UnitCost keeps four, so the same
            // line can carry a rounded price and a finer cost. Qty is a plain int with no check,
            // so the database accepts zero or negative values. PurchaseReturnItems, created in
            // AddPurchaseReturns, later points at this table's Id.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoiceItems",
                schema: "Purchasing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PurchaseInvoiceId = table.Column<int>(type: "int", nullable: false),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    Qty = table.Column<int>(type: "int", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LineTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    UnitCost = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseInvoiceItems", x => x.Id);
                    // This foreign key targets the Inventory schema, so Inventory.Products must
                    // exist before this migration runs.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceItems_Products_ProductId",
                        column: x => x.ProductId,
                        principalSchema: "Inventory",
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting an invoice that still has lines fails. Lines must be removed first.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceItems_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalSchema: "Purchasing",
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Payments attach to an invoice, not directly to a supplier, and PurchaseInvoiceId is
            // not unique, so an invoice can have several payments. Unlike the other tables here,
            // this one has no audit or CreatedAt columns. The cheque fields are nullable, as in
            // SupplierTransactions.
            migrationBuilder.CreateTable(
                name: "PurchasePayments",
                schema: "Purchasing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PurchaseInvoiceId = table.Column<int>(type: "int", nullable: false),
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
                    table.PrimaryKey("PK_PurchasePayments", x => x.Id);
                    // Restrict keeps an invoice with recorded payments from being deleted.
                    table.ForeignKey(
                        name: "FK_PurchasePayments_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalSchema: "Purchasing",
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One index per foreign key column, none of them unique. They serve joins from a
            // parent to its rows and the Restrict checks run when a product, invoice or supplier
            // is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceItems_ProductId",
                schema: "Purchasing",
                table: "PurchaseInvoiceItems",
                column: "ProductId");

            // Supports loading all lines of one invoice.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceItems_PurchaseInvoiceId",
                schema: "Purchasing",
                table: "PurchaseInvoiceItems",
                column: "PurchaseInvoiceId");

            // Supports listing a supplier's invoices.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_SupplierId",
                schema: "Purchasing",
                table: "PurchaseInvoices",
                column: "SupplierId");

            // Supports loading all payments of one invoice.
            migrationBuilder.CreateIndex(
                name: "IX_PurchasePayments_PurchaseInvoiceId",
                schema: "Purchasing",
                table: "PurchasePayments",
                column: "PurchaseInvoiceId");

            // Supports reading one supplier's transactions without a table scan.
            migrationBuilder.CreateIndex(
                name: "IX_SupplierTransactions_SupplierId",
                schema: "Purchasing",
                table: "SupplierTransactions",
                column: "SupplierId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables are dropped before PurchaseInvoices and Suppliers, because SQL
            // Server refuses to drop a table that a foreign key still references.
            migrationBuilder.DropTable(
                name: "PurchaseInvoiceItems",
                schema: "Purchasing");

            // PurchasePayments and PurchaseInvoiceItems both depend only on PurchaseInvoices, so
            // either may be dropped first. If AddPurchaseReturns has been applied, its tables
            // reference PurchaseInvoices and PurchaseInvoiceItems, so its Down must run before
            // this one.
            migrationBuilder.DropTable(
                name: "PurchasePayments",
                schema: "Purchasing");

            // SupplierTransactions depends only on Suppliers, so any position before Suppliers
            // works.
            migrationBuilder.DropTable(
                name: "SupplierTransactions",
                schema: "Purchasing");

            // PurchaseInvoices can go only now that both tables referencing it are gone. Its own
            // key to Suppliers is removed along with it.
            migrationBuilder.DropTable(
                name: "PurchaseInvoices",
                schema: "Purchasing");

            // Suppliers goes last, after every table that depends on it.
            migrationBuilder.DropTable(
                name: "Suppliers",
                schema: "Purchasing");
        }
    }
}
