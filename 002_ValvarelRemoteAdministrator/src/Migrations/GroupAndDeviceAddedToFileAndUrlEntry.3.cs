using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20201105072442_GroupAndDeviceAddedToFileAndUrlEntry")]
    public partial class GroupAndDeviceAddedToFileAndUrlEntry : Migration
    {
    }
}
