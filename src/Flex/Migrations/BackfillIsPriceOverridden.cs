using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
  public partial class BackfillIsPriceOverridden : Migration { public BackfillIsPriceOverridden() { } }
}
