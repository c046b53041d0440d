using Microsoft.EntityFrameworkCore.Migrations;

namespace ElsaNix.Web.Migrations.Migrations;

/// <inheritdoc />
public partial class AddPurchasing : Migration
{
}
