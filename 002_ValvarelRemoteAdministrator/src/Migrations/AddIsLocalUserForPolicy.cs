using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20230706102440_AddIsLocalUserForPolicy")]
    public partial class AddIsLocalUserForPolicy : Migration { }
}
