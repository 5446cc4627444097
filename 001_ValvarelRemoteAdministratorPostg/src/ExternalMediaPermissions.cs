namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Valvarel.RemoteAdministrator.Models;

public partial class ExternalMediaPermissions : Migration
{
}
