namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class LastRunTimeAddedToScheduledTask : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
