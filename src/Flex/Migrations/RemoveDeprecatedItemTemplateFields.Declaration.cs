#nullable disable
namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class RemoveDeprecatedItemTemplateFields : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
