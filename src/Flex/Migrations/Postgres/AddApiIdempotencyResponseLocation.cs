/*
 * Declares an Entity Framework Core migration whose constructor only calls the base Migration
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres;

/// <inheritdoc />
public partial class AddApiIdempotencyResponseLocation : Migration
{
    public AddApiIdempotencyResponseLocation() : base() { }
}
