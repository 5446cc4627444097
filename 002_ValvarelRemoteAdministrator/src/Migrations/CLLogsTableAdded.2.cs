using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220520150250_CLLogsTableAdded")]
    public partial class CLLogsTableAdded : Migration
    {
    }
}
