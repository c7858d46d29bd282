using Flex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace Flex.Data;

/// <summary>
/// Design-time factory that routes ef CLI tooling to the provider
/// configured in appsettings.json. This keeps SQLite as the default
/// while still letting developers regenerate Postgres migrations when
/// the configuration selects Postgres.
/// </summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<ApplicationDbContext>
{
    public ApplicationDbContext CreateDbContext(string[] args)
    {
        var config = DesignTimeProvider.LoadConfiguration();

        // When Postgres is selected, delegate to the sibling factory.
        if (DesignTimeProvider.UsePostgres(config))
        {
            // The returned PostgresApplicationDbContext must derive from ApplicationDbContext for
            // this return to compile.
            return new PostgresDesignTimeDbContextFactory().CreateDbContext(args);
        }

        var connection = config.GetConnectionString("DefaultConnection");
        var builder = new DbContextOptionsBuilder<ApplicationDbContext>();
        builder.UseSqlite(connection);

        // Design-time only: no tenant middleware in scope, so the
        // tenant filter passes through unfiltered.
        return new ApplicationDbContext(builder.Options);
    }
}

/// <summary>
/// Postgres-flavored sibling of the design-time factory, targeting
/// PostgresApplicationDbContext over the RemoteConnection string.
/// </summary>
public class PostgresDesignTimeDbContextFactory : IDesignTimeDbContextFactory<PostgresApplicationDbContext>
{
    public PostgresApplicationDbContext CreateDbContext(string[] args)
    {
        var config = DesignTimeProvider.LoadConfiguration();
        var remote = config.GetConnectionString("RemoteConnection");
        // Fails early when the remote string is missing or empty, before any options are built.
        if (string.IsNullOrEmpty(remote))
        {
            throw new InvalidOperationException(
                "RemoteConnection not found. Ensure appsettings.Local.json "
                + "exists with RemoteConnection configured, and that the SSH "
                + "tunnel is open (run scripts/open-db-tunnel.sh).");
        }
        var builder = new DbContextOptionsBuilder<PostgresApplicationDbContext>();
        builder.UseNpgsql(remote);
        // No tenant context at design time, so queries are unfiltered.
        return new PostgresApplicationDbContext(builder.Options, null);
    }
}
