using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220111102647_ProductVersionAddedToPolicy")]
    public partial class ProductVersionAddedToPolicy : Migration
    {
    }
}
