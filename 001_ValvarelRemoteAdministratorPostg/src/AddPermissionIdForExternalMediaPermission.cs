using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Models.ValvarelDbContext))]
    [Migration("20240806103606_AddPermissionIdForExternalMediaPermission")]
    public partial class AddPermissionIdForExternalMediaPermission : Migration
    {
    }
}
