/*
 * Declares an Entity Framework Core migration class whose only member here is an empty
 * constructor.
 */
namespace Flex.Migrations.Postgres;

using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

public partial class AddWebhooks : Migration
{
    /// <summary>
    /// Adds no setup beyond the base Migration constructor.
    /// </summary>
    public AddWebhooks()
    {
    }
}
