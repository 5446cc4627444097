using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class AddedCreatedByUserToValvarelServer : Migration
    {
    }
}
