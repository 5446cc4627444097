using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class IsGroupSyncToLDAPAdded : Migration
    {
    }
}
