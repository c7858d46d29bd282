using Flex.Services;
using Microsoft.EntityFrameworkCore;

namespace Flex.Data;

/// <summary>
/// The Npgsql-flavoured context the Postgres migration set and the design-time factory target.
/// The model is ApplicationDbContext's; OnModelCreating picks the Postgres branch from the
/// provider.
/// </summary>
public class PostgresApplicationDbContext : ApplicationDbContext
{
    public PostgresApplicationDbContext(DbContextOptions<PostgresApplicationDbContext> options, ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }
}
