/*
 * An EF Core migration for the Postgres context whose Up and Down make no schema changes; applying
 * it only records its id in the migrations history.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(Flex.Data.PostgresApplicationDbContext))]
    [Migration("20260924151505_AddLocalAuthTokenSecondFactorVerified")]
    public partial class AddLocalAuthTokenSecondFactorVerified : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Reverting is also empty, so rolling back past this migration only drops its history
        /// entry.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
