/*
 * Registers a migration with Entity Framework Core for ApplicationDbContext, identified by the id
 * in its Migration attribute.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261124021935_AddInvoiceLedgerEntries")]
    public partial class AddInvoiceLedgerEntries : Migration
    {
        /// <summary>
        /// Entity Framework Core creates the migration through this parameterless constructor.
        /// </summary>
        public AddInvoiceLedgerEntries() { }
    }
}
