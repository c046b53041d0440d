/*
 * Adds six columns to Security.UserEmails for an emailed confirmation code: an attempt counter, a
 * stored code hash, send and expiry times, a confirmation time and a pending address. Only the
 * attempt counter is non-null. Down drops the same six columns, and any values stored in them are
 * lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ElsaNix.Web.Migrations.Migrations
{
    /// <inheritdoc />
    public partial class AddEmailConfirmation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CodeAttempts is the only non-nullable new column. The default of 0 is what lets SQL
            // Server add it to a table that already has rows, and existing users start with a
            // count of zero.
            migrationBuilder.AddColumn<int>(
                name: "CodeAttempts",
                schema: "Security",
                table: "UserEmails",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Like the other new columns after it, this is nullable, so existing rows get NULL and
            // need no default.
            migrationBuilder.AddColumn<DateTime>(
                name: "CodeExpiresUtc",
                schema: "Security",
                table: "UserEmails",
                type: "datetime2",
                nullable: true);

            // At most 128 characters; a longer value is rejected with a truncation error by SQL
            // Server rather than being cut short.
            migrationBuilder.AddColumn<string>(
                name: "CodeHash",
                schema: "Security",
                table: "UserEmails",
                type: "nvarchar(128)",
                maxLength: 128,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "CodeSentAtUtc",
                schema: "Security",
                table: "UserEmails",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ConfirmedAtUtc",
                schema: "Security",
                table: "UserEmails",
                type: "datetime2",
                nullable: true);

            // PendingAddress is stored apart from the row's existing address columns and capped at
            // 254 characters.
            migrationBuilder.AddColumn<string>(
                name: "PendingAddress",
                schema: "Security",
                table: "UserEmails",
                type: "nvarchar(254)",
                maxLength: 254,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These columns are unrelated to each other, so the drop order does not matter.
            migrationBuilder.DropColumn(
                name: "CodeAttempts",
                schema: "Security",
                table: "UserEmails");

            migrationBuilder.DropColumn(
                name: "CodeExpiresUtc",
                schema: "Security",
                table: "UserEmails");

            migrationBuilder.DropColumn(
                name: "CodeHash",
                schema: "Security",
                table: "UserEmails");

            migrationBuilder.DropColumn(
                name: "CodeSentAtUtc",
                schema: "Security",
                table: "UserEmails");

            migrationBuilder.DropColumn(
                name: "ConfirmedAtUtc",
                schema: "Security",
                table: "UserEmails");

            migrationBuilder.DropColumn(
                name: "PendingAddress",
                schema: "Security",
                table: "UserEmails");
        }
    }
}
