using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20241223093000_AddIsDeletedToUsers")]
public partial class AddIsDeletedToUsers : Migration
{
}
