/*
 * Builds a context of any DbContext type at design time. It reads appsettings.json from the
 * current working directory, parses the database type, loads the DefaultConnection string and
 * passes both to UseCustomContextOptionBuilder. It then creates the context by reflection. The
 * empty subclass at the end gives design tools a concrete factory for ValvarelDbContext.
 */
using System;
using System.IO;
using Valvarel.RemoteAdministrator.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;

namespace Valvarel.RemoteAdministrator.Models;

public class DesignTimeDbContextFactory<T> : IDesignTimeDbContextFactory<T>
    where T : DbContext {

    public T CreateDbContext(string[] args) {
        var projectFolderPath = System.IO.Directory.GetCurrentDirectory();
        Console.WriteLine($"Working directory: {projectFolderPath}");
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .SetBasePath(projectFolderPath)
            .AddJsonFile("appsettings.json")
            .Build();
        var optionBuilder = new DbContextOptionsBuilder<T>();

        // Enum.Parse throws if Valvarel:DatabaseType is missing or does not name a DatabaseType
        // member.
        DatabaseType databaseType = (DatabaseType)Enum.Parse(typeof(DatabaseType), configuration["Valvarel:DatabaseType"]);
        Console.WriteLine($"databasetype: {databaseType}");

        var connectionStr = configuration.GetConnectionString("DefaultConnection");
        Console.WriteLine("Connection string loaded.");
        optionBuilder.UseCustomContextOptionBuilder(connectionStr, databaseType);

        // A null second constructor argument is passed along with the options, so T needs a public
        // constructor taking the options and one reference-typed parameter, or this throws at run
        // time.
        return (T)Activator.CreateInstance(typeof(T), new object[] { optionBuilder.Options, null });
    }
}

public class DesignTimeDbContextFactoryValvarelDbContext : DesignTimeDbContextFactory<ValvarelDbContext> { }
