/*
 * Schema change that adds a nullable string column ReportColumnsInfo to the ReportTemplates table
 * when applied and removes it when rolled back.
 */
#pragma warning disable CS8618

using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations;

/// <inheritdoc />
[DbContext(typeof(ValvarelDbContext))]
[Migration("20220401060931_ReportColumnsInfoAddedToReportTemplate")]
public partial class ReportColumnsInfoAddedToReportTemplate : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is nullable, existing template rows simply hold null and need no
        // default value.
        migrationBuilder.AddColumn<string>(
            name: "ReportColumnsInfo",
            table: "ReportTemplates",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverses Up, and any data stored in the column is lost.
        migrationBuilder.DropColumn(
            name: "ReportColumnsInfo",
            table: "ReportTemplates");
    }
}
