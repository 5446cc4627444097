using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230907102048_AddMimeTypesTable")]
    public partial class AddMimeTypesTable : Migration
    {
    }
}
