using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    public partial class AddFilePathForIoCList : Migration
    {
    }
}
