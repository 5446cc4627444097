/*
 * Replaces the FileIntegrities table's SceneId column with a non-nullable long TaskId column, and
 * Down reverses that change; EF Core runs Up when applying the migration and Down when rolling it
 * back.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230405065344_FileIntegrityTableUpdate")]
    public partial class FileIntegrityTableUpdate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes every stored SceneId, so a rollback cannot bring those
            // values back.
            migrationBuilder.DropColumn(
                name: "SceneId",
                table: "FileIntegrities");

            // The column is non-nullable, so existing rows need defaultValue and each one gets 0.
            migrationBuilder.AddColumn<long>(
                name: "TaskId",
                table: "FileIntegrities",
                nullable: false,
                defaultValue: 0L);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any TaskId values written after Up are lost here.
            migrationBuilder.DropColumn(
                name: "TaskId",
                table: "FileIntegrities");

            // Restored rows get this default rather than their earlier SceneId values.
            migrationBuilder.AddColumn<Guid>(
                name: "SceneId",
                table: "FileIntegrities",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));
        }
    }
}
