using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Valvarel.RemoteAdministrator.Models;


namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class AddDeviceIdForExternalMediaLogTable : Migration
    {
    }
}
