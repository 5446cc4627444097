using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240708105306_AddSystemComponentsTypeForGroup")]
    public partial class AddSystemComponentsTypeForGroup : Migration
    {
    }
}
