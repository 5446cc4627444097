using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230907105039_AddMimeTypesTable")]
    /// <inheritdoc />
    public partial class AddMimeTypesTable : Migration
    {
        
    }
}
