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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables are dropped before PurchaseInvoices and Suppliers, because SQL
            // Server refuses to drop a table that a foreign key still references.
            migrationBuilder.DropTable(
                name: "PurchaseInvoiceItems",
                schema: "Purchasing");

            migrationBuilder.DropTable(
                name: "PurchasePayments",
                schema: "Purchasing");

            migrationBuilder.DropTable(
                name: "SupplierTransactions",
                schema: "Purchasing");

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
