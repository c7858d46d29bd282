using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    public partial class FixItemChangeLogUserIdNullable : Migration
    {
    }
}
