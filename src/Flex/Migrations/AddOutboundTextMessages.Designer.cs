using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260906221517_AddOutboundTextMessages")]
    public partial class AddOutboundTextMessages : Migration
    {
        /// <summary>
        /// Empty constructor; EF Core instantiates migrations through this parameterless
        /// constructor, discovering them via the attributes above.
        /// </summary>
        public AddOutboundTextMessages()
        {
        }
    }
}
