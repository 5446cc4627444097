using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class GroupAndDeviceAddedToFileAndUrlEntry : Migration
    {
    }
}
