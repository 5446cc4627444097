using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220106125128_IsScheduledTaskAdded")]
    public partial class IsScheduledTaskAdded : Migration
    {
    }
}
