using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddTaxAmountOverrideToInvoice : Migration
    {
    }
}
