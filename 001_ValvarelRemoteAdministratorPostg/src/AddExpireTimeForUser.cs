using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(Models.ValvarelDbContext))]
    [Migration("20240702134737_AddExpireTimeForUser")]
    public partial class AddExpireTimeForUser : Migration
    {
    }
}
