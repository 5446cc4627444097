/*
 * Schema migration that adds a nullable Guid column LdapServerId to the Users table on upgrade and
 * removes it on downgrade.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20210920142006_LdapServerIdAddedToUser")]
    public partial class LdapServerIdAddedToUser : Migration
    {

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing user rows stay valid without a value and no default is needed.
            migrationBuilder.AddColumn<Guid>(
                name: "LdapServerId",
                table: "Users",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, discarding any values stored in the column.
            migrationBuilder.DropColumn(
                name: "LdapServerId",
                table: "Users");
        }
    }
}
