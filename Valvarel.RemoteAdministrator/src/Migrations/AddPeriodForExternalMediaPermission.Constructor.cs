/*
 * Gives this Entity Framework Core migration an explicit public constructor that takes no
 * arguments and sets no state.
 */
#nullable disable

using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class AddPeriodForExternalMediaPermission : Migration
    {
        /// <summary>
        /// Its empty body means constructing the migration does only what the Migration base
        /// constructor does.
        /// </summary>
        public AddPeriodForExternalMediaPermission()
        {
        }
    }
}
