using Flex.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260905185630_AddApiIdempotencyRecords")]
    public partial class AddApiIdempotencyRecords : Migration
    {
    }
}
