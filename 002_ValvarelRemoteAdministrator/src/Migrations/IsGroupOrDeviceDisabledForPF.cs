using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    public partial class IsGroupOrDeviceDisabledForPF : Migration
    {

    }
}
