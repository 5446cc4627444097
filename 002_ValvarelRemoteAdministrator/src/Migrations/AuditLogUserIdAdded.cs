#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    public partial class AuditLogUserIdAdded : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
