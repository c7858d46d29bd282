using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Flex.Data;

#nullable disable

namespace Flex.Migrations.Postgres
{
    public partial class AddApiKeysAndRequestLog : Migration
    {
    }
}
