#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations;

/// <inheritdoc />
public partial class AddCounterSalesModeToOrganizationSettings : Migration
{
}
