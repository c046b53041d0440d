/*
 * Adds purchase returns to the Purchasing schema. It creates a header table with one row per
 * return against a purchase invoice, and an item table whose rows each point to their header, to
 * the invoice line being returned and to an inventory product. Up creates the header before the
 * items, because the items' foreign key to PurchaseReturns needs that table to exist. The indexes
 * come after both tables. Down drops the items first and the header second. PurchaseInvoices,
 * PurchaseInvoiceItems and Inventory.Products are referenced but not created here, so they must
 * already exist.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ElsaNix.Web.Migrations.Migrations
{
    /// <inheritdoc />
    public partial class AddPurchaseReturns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is an identity column that starts at 1 and steps by 1. Only PurchaseInvoiceId
            // gets a foreign key. SupplierId, SellerId and BranchId are plain non-null ints with
            // no constraint, so the database never checks that they match real rows. Amount is
            // decimal(18,2), which allows at most 16 digits before the point.
            migrationBuilder.CreateTable(
                name: "PurchaseReturns",
                schema: "Purchasing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ReturnNo = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    PurchaseInvoiceId = table.Column<int>(type: "int", nullable: false),
                    SupplierId = table.Column<int>(type: "int", nullable: false),
                    SellerId = table.Column<int>(type: "int", nullable: false),
                    BranchId = table.Column<int>(type: "int", nullable: false),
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
                    // Restrict means deleting a purchase invoice that still has returns fails
                    // rather than removing the returns with it.
                    table.PrimaryKey("PK_PurchaseReturns", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PurchaseReturns_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalSchema: "Purchasing",
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // UnitCost keeps four decimal places while Amount keeps two, so a unit cost such as
            // 1.2345 is stored whole while the line amount holds only cents. No column ties Amount
            // to Qty times UnitCost, so whatever writes the row must keep them consistent.
            migrationBuilder.CreateTable(
                name: "PurchaseReturnItems",
                schema: "Purchasing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PurchaseReturnId = table.Column<int>(type: "int", nullable: false),
                    PurchaseInvoiceItemId = table.Column<int>(type: "int", nullable: false),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    Qty = table.Column<int>(type: "int", nullable: false),
                    UnitCost = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseReturnItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PurchaseReturnItems_Products_ProductId",
                        column: x => x.ProductId,
                        principalSchema: "Inventory",
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_PurchaseReturnItems_PurchaseInvoiceItems_PurchaseInvoiceItemId",
                        column: x => x.PurchaseInvoiceItemId,
                        principalSchema: "Purchasing",
                        principalTable: "PurchaseInvoiceItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // All three item foreign keys use Restrict, so a return header that still has
                    // items cannot be deleted until its items are removed.
                    table.ForeignKey(
                        name: "FK_PurchaseReturnItems_PurchaseReturns_PurchaseReturnId",
                        column: x => x.PurchaseReturnId,
                        principalSchema: "Purchasing",
                        principalTable: "PurchaseReturns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQL Server does not index foreign key columns on its own. These indexes serve
            // lookups of items by product, invoice line or return, and the Restrict checks run
            // when a referenced row is deleted. None is unique, so one invoice line can appear in
            // several returns.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseReturnItems_ProductId",
                schema: "Purchasing",
                table: "PurchaseReturnItems",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseReturnItems_PurchaseInvoiceItemId",
                schema: "Purchasing",
                table: "PurchaseReturnItems",
                column: "PurchaseInvoiceItemId");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseReturnItems_PurchaseReturnId",
                schema: "Purchasing",
                table: "PurchaseReturnItems",
                column: "PurchaseReturnId");

            // Lets the returns raised against one invoice be found without scanning the table. It
            // is not unique, so an invoice may have many returns.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseReturns_PurchaseInvoiceId",
                schema: "Purchasing",
                table: "PurchaseReturns",
                column: "PurchaseInvoiceId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Items go first because their foreign key to PurchaseReturns would block dropping the
            // header.
            migrationBuilder.DropTable(
                name: "PurchaseReturnItems",
                schema: "Purchasing");

            migrationBuilder.DropTable(
                name: "PurchaseReturns",
                schema: "Purchasing");
        }
    }
}
