/*
 * Entity Framework Core migration that turns the string Language columns into integer columns in
 * the Updates, ResetDatabases and Devices tables. Up empties Updates and ResetDatabases before
 * changing them, so only Devices needs its values translated. It also drops ValvarelUpdateId from
 * Updates and adds a RealVersion number to Attachments. Down puts back the dropped columns and
 * string column types, but not deleted rows.
 */
namespace Valvarel.RemoteAdministrator.Migrations {
    using System;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using Valvarel.RemoteAdministrator.Models;

    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221014124848_UpdateDbFotUpdateValvarel")]
    public partial class UpdateDbFotUpdateValvarel : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // With the table emptied, no old string values need converting, and the default 0 on
            // the new column never reaches a real row.
            migrationBuilder.Sql("DELETE FROM Updates");
            migrationBuilder.AddColumn<int>(
                name: "LanguageTmp",
                table: "Updates",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.DropColumn(
                name: "ValvarelUpdateId",
                table: "Updates");

            migrationBuilder.DropColumn(
                name: "Language",
                table: "Updates");

            // The rename has to come after the old Language column is dropped, because two columns
            // in one table cannot share a name.
            migrationBuilder.RenameColumn(
                name: "LanguageTmp",
                table: "Updates",
                newName: "Language");

            // The existing integer column LanguageEnum takes over the name Language once the
            // string column is gone.
            migrationBuilder.Sql("DELETE FROM ResetDatabases");
            migrationBuilder.DropColumn(
                name: "Language",
                table: "ResetDatabases");

            migrationBuilder.RenameColumn(
                name: "LanguageEnum",
                table: "ResetDatabases",
                newName: "Language");

            migrationBuilder.AddColumn<int>(
                name: "LanguageTmp",
                table: "Devices",
                nullable: false,
                defaultValue: 0);

            // Maps the old text to codes: 'en' becomes 1, and any other value becomes 2, such as
            // 'de'. A NULL also becomes 2, because it matches no WHEN branch and falls through to
            // ELSE.
            migrationBuilder.Sql("""

                                UPDATE Devices
                                SET LanguageTmp =
                                    CASE Language
                                        WHEN 'en' THEN 1
                                        ELSE 2
                                    END
                                """
            );

            migrationBuilder.DropColumn(
                name: "Language",
                table: "Devices");

            migrationBuilder.RenameColumn(
                name: "LanguageTmp",
                table: "Devices",
                newName: "Language");

            // Existing attachment rows get RealVersion 0.
            migrationBuilder.AddColumn<long>(
                name: "RealVersion",
                table: "Attachments",
                nullable: false,
                defaultValue: 0L);
        }

        /// <summary>
        /// Steps run in reverse order of Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) {
            migrationBuilder.DropColumn(
                name: "RealVersion",
                table: "Attachments");

            migrationBuilder.AlterColumn<string>(
                name: "Language",
                table: "Updates",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(int));

            migrationBuilder.AddColumn<Guid>(
                name: "ValvarelUpdateId",
                table: "Updates",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "Language",
                table: "ResetDatabases",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(int));

            // Every existing row gets LanguageEnum 0.
            migrationBuilder.AddColumn<int>(
                name: "LanguageEnum",
                table: "ResetDatabases",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AlterColumn<string>(
                name: "Language",
                table: "Devices",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(int));
        }
    }
}
