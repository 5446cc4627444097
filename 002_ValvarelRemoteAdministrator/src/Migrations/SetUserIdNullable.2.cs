using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220926132134_SetUserIdNullable")]
    public partial class SetUserIdNullable : Migration
    {
    }
}
