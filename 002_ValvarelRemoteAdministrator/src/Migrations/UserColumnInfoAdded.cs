using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20211020062728_UserColumnInfoAdded")]
    public partial class UserColumnInfoAdded : Migration
    {
    }
}
