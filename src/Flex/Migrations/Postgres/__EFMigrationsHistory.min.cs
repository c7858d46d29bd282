namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Flex.Data.PostgresApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260906230702_OutboundTextRequestedByNullable")]
    public partial class OutboundTextRequestedByNullable : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
