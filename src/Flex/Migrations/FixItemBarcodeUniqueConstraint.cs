using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251113185227_FixItemBarcodeUniqueConstraint")]
    public partial class FixItemBarcodeUniqueConstraint : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
