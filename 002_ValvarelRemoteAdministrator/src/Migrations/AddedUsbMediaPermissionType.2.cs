using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221025114543_AddedUsbMediaPermissionType")]
    public partial class AddedUsbMediaPermissionType : Migration
    {
    }

}
