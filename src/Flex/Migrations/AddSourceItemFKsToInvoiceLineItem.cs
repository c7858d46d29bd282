#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddSourceItemFKsToInvoiceLineItem : Migration
    {
    }
}
