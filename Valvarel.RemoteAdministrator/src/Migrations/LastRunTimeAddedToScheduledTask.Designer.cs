namespace Valvarel.RemoteAdministrator.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20221229093000_LastRunTimeAddedToScheduledTask")]
    public partial class LastRunTimeAddedToScheduledTask : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
