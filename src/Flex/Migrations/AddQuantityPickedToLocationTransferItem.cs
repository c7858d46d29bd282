/*
 * Declares an Entity Framework Core migration bound to the application's database context, whose
 * migration identifier sets its order among that context's migrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(global::Flex.Data.ApplicationDbContext))]
    [Migration("20251118153844_AddQuantityPickedToLocationTransferItem")]
    public partial class AddQuantityPickedToLocationTransferItem: Migration {
        /// <summary>
        /// Public parameterless constructor with an empty body.
        /// </summary>
        public AddQuantityPickedToLocationTransferItem() {
        }
    }
}
