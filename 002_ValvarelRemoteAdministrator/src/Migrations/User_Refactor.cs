using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230501095552_User_Refactor")]
    public partial class User_Refactor : Migration
    {
    }
}
