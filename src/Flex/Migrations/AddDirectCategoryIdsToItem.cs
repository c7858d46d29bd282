/*
 * Declares an Entity Framework Core migration class with an empty constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddDirectCategoryIdsToItem : Migration
    {
        /// <summary>
        /// Entity Framework Core instantiates migrations through a public parameterless
        /// constructor.
        /// </summary>
        public AddDirectCategoryIdsToItem()
        {
        }
    }
}
