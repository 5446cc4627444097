using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    partial class AddArgumentsForWhenFailedAndWhenSuccess
    {
    }
}
