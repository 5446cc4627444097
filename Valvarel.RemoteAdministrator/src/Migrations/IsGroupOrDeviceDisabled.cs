/*
 * Adds a non-nullable boolean IsDisabled column, defaulting to false, to five tables, and Down
 * drops those same five columns so a rollback restores the earlier schema.
 */
namespace Valvarel.RemoteAdministrator.Migrations
{
    using Valvarel.RemoteAdministrator.Models;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221012062640_IsGroupOrDeviceDisabled")]
    public partial class IsGroupOrDeviceDisabled : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The two positional nulls are the column type and unicode settings, so the provider
            // picks the bool mapping; defaultValue false fills existing rows so the NOT NULL
            // column can be added.
            migrationBuilder.AddColumn<bool>("IsDisabled", "UrlWhitelist", null, null, defaultValue: false);
            migrationBuilder.AddColumn<bool>("IsDisabled", "UrlBlacklist", null, null, defaultValue: false);
            migrationBuilder.AddColumn<bool>("IsDisabled", "FileWhitelist", null, null, defaultValue: false);
            migrationBuilder.AddColumn<bool>("IsDisabled", "FileBlacklist", null, null, defaultValue: false)
                ;

            // Named arguments here; the explicit nullable: false matches the default the
            // positional calls rely on.
            migrationBuilder.AddColumn<bool>(
                name: "IsDisabled",
                table: "ExcludePathAndExtensions",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The null third argument is the schema, so each drop targets the default schema, as
            // the adds did.
            migrationBuilder.DropColumn("IsDisabled", "UrlWhitelist", null);
            migrationBuilder.DropColumn("IsDisabled", "UrlBlacklist", null);
            migrationBuilder.DropColumn("IsDisabled", "FileWhitelist", null);
            migrationBuilder.DropColumn("IsDisabled", "FileBlacklist", null);
            migrationBuilder.DropColumn("IsDisabled", "ExcludePathAndExtensions", null);
        }
    }
}
