#pragma warning disable CA1814
#nullable disable
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddFulfillmentStatusToSalesOrder : Migration
    {
    }
}
