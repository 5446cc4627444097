using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    public partial class IoCList : Migration
    {
    }
}
