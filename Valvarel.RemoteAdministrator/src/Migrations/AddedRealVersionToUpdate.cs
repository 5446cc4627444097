/*
 * Migration adding a non-null 64-bit RealVersion column to the Updates table, removed again on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

using Valvarel.RemoteAdministrator.Models;

[DbContext(typeof(ValvarelDbContext))]
[Migration("20211208152832_AddedRealVersionToUpdate")]
public partial class AddedRealVersionToUpdate : Migration
{
    /// <summary>
    /// Default 0 fills the column for existing rows, since it is non-null.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.AddColumn<long>("RealVersion", "Updates", nullable: false, defaultValue: 0L);

    /// <summary>
    /// Drops stored RealVersion values.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) =>
        migrationBuilder.DropColumn("RealVersion", "Updates");
}
