/*
 * Adds a required boolean flag to Groups, sets it for Type 0 groups from the
 * OnlyUserRegisterDevice setting, and drops it on rollback.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20210726061715_AssignGrouptoLDAPUser")]
    public partial class AssignGrouptoLDAPUser : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing row, which the non-null column requires
            // before the update below runs.
            migrationBuilder.AddColumn<bool>(
                name: "IsAssignedLDAPUser",
                table: "Groups",
                nullable: false,
                defaultValue: false);

            // With no non-null OnlyUserRegisterDevice value, Type 0 groups get 0. Otherwise they
            // get 1 only when the value equals 'true'. Other group types keep the default.
            migrationBuilder.Sql(@"IF (select COUNT([Value]) FROM Settings WHERE [Key] = 'OnlyUserRegisterDevice') = 0
                                  BEGIN
                                  UPDATE Groups SET IsAssignedLDAPUser = 0 WHERE Type = 0
                                  END
                                  ELSE 
                                  BEGIN
                                  UPDATE Groups SET IsAssignedLDAPUser =(CASE WHEN (select [Value] FROM Settings WHERE [Key] = 'OnlyUserRegisterDevice') = 'true' THEN 1 ELSE 0 END)  WHERE Type = 0
                                  END");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IsAssignedLDAPUser",
                table: "Groups");
        }
    }
}
