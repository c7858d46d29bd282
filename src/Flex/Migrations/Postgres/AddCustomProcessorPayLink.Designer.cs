using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(global::Flex.Data.PostgresApplicationDbContext))]
    [Migration("20261120201712_AddCustomProcessorPayLink")]
    public partial class AddCustomProcessorPayLink : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a public parameterless constructor, so keep this one
        /// public.
        /// </summary>
        public AddCustomProcessorPayLink()
        {
        }
    }
}
