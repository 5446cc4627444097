/*
 * Gives one part of this Entity Framework Core migration class an empty public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    public partial class UpdateExternalMediaPermission : Migration
    {
        public UpdateExternalMediaPermission() { }
    }
}
