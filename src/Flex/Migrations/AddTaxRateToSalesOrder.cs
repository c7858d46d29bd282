using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddTaxRateToSalesOrder : Migration
    {
    }
}
