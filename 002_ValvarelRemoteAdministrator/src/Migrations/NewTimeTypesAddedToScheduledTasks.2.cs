using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221228070436_NewTimeTypesAddedToScheduledTasks")]
    public partial class NewTimeTypesAddedToScheduledTasks : Migration
    {
    }
}
