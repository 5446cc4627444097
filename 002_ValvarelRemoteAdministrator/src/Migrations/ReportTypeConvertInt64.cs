using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230306110125_ReportTypeConvertInt64")]
    public partial class ReportTypeConvertInt64 : Migration
    {
    }
}
