using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;


namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class GroupAndDeviceAddedToExcludedItem : Migration
    { }
}
