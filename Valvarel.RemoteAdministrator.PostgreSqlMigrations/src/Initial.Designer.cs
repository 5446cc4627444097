using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations;

/// <inheritdoc />
[DbContext(typeof(ValvarelDbContext))]
[Migration("20230502121135_Initial")]
public partial class Initial : Migration { }
