using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251027201744_AddReferencedTemplatePropertyIdToCalculationPropertyReferences")]
    public partial class AddReferencedTemplatePropertyIdToCalculationPropertyReferences : Migration
    {
    }
}
