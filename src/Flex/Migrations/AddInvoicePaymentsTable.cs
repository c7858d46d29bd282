using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20251216000129_AddInvoicePaymentsTable")]
    public partial class AddInvoicePaymentsTable : Migration
    {
    }
}
