using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>
    /// Points a DbContext at the configured database: Npgsql with the PostgreSQL migrations, or SQL
    /// Server with the migrations that the console server's assembly holds.
    /// </summary>
    public static class CustomContextOptionBuilderExtensions
    {
        public const string PostgreSqlMigrationsAssembly = "Valvarel.RemoteAdministrator.PostgreSqlMigrations";
        public const string SqlServerMigrationsAssembly = "Valvarel.RemoteAdministrator";

        public static DbContextOptionsBuilder<T> UseCustomContextOptionBuilder<T>(this DbContextOptionsBuilder<T> builder,
            string connectionString, DatabaseType? databaseType = null) where T : DbContext
        {
            ((DbContextOptionsBuilder)builder).UseCustomContextOptionBuilder(connectionString, databaseType);
            return builder;
        }

        public static DbContextOptionsBuilder UseCustomContextOptionBuilder(this DbContextOptionsBuilder builder,
            string connectionString, DatabaseType? databaseType = null)
        {
            switch (databaseType ?? ValvarelWebHost.GetDatabaseType())
            {
                case DatabaseType.PostgreSql:
                    return builder.UseNpgsql(connectionString, o => o.MigrationsAssembly(PostgreSqlMigrationsAssembly));
                case DatabaseType.SqlServer:
                    return builder.UseSqlServer(connectionString, o => o.MigrationsAssembly(SqlServerMigrationsAssembly));
                default:
                    throw new System.Exception("Undefined database type");
            }
        }
    }
}
