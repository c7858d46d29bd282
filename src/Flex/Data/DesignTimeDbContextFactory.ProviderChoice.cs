/*
 * Builds the context for design-time tooling, handing off to the Postgres factory when the loaded
 * configuration selects Postgres and otherwise using SQLite with the DefaultConnection string.
 */
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace Flex.Data;

/// <summary>
/// Design-time factory used by dotnet ef when migrating.
/// </summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<ApplicationDbContext>
{
    public ApplicationDbContext CreateDbContext(string[] args)
    {
        var configuration = DesignTimeProvider.LoadConfiguration();

        // This branch returns early, so the SQLite options below are built only when Postgres is
        // not chosen.
        if (DesignTimeProvider.UsePostgres(configuration))
            return new PostgresDesignTimeDbContextFactory().CreateDbContext(args);

        var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
        optionsBuilder.UseSqlite(configuration.GetConnectionString("DefaultConnection"));

        return new ApplicationDbContext(optionsBuilder.Options, null);
    }
}
