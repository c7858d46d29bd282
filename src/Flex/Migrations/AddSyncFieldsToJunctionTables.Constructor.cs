/*
 * Declares an empty public parameterless constructor for this EF Core migration.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
    {
    /// <inheritdoc />
    public partial class AddSyncFieldsToJunctionTables : Migration
        {
        /// <summary>
        /// Runs only the implicit base Migration constructor.
        /// </summary>
        public AddSyncFieldsToJunctionTables()
            {
            }
        }
    }
