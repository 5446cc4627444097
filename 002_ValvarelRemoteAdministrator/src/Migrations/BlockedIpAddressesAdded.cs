using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Models.ValvarelDbContext))]
    [Migration("20220418080134_BlockedIpAddressesAdded")]
    public partial class BlockedIpAddressesAdded : Migration
    {
    }
}
