using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;


namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20201106072824_GroupAndDeviceAddedToExcludedItem")]
    public partial class GroupAndDeviceAddedToExcludedItem : Migration
    { }
}
