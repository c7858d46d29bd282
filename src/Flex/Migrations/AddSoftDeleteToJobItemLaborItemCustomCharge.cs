using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(global::Flex.Data.ApplicationDbContext))]
    [Migration("20260228081729_AddSoftDeleteToJobItemLaborItemCustomCharge")]
    public partial class AddSoftDeleteToJobItemLaborItemCustomCharge : Migration
    {
    }
}
