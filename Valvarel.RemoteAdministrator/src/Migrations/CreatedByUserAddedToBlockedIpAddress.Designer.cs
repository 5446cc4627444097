#nullable disable

using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class CreatedByUserAddedToBlockedIpAddress : Migration
    {
    }
}
