using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class AddApiIdempotencyRecords : Migration
    {

    }
}
