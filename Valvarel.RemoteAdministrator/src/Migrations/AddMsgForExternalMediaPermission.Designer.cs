using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class AddMsgForExternalMediaPermission : Migration
    {
        public AddMsgForExternalMediaPermission()
        {
        }
    }
}
