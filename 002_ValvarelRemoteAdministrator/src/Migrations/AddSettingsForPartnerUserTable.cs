#pragma warning disable IDE0160
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    public partial class AddSettingsForPartnerUserTable : Migration
    {
        /// <summary>
        /// EF Core creates migrations by reflection, so this parameterless constructor must stay
        /// public.
        /// </summary>
        public AddSettingsForPartnerUserTable()
        {
        }
    }
}
