using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <summary>
    /// Implementation of new MediaTypes table.
    /// </summary>
    public partial class AddMediaTypesTable : Migration
    {
    }
}
