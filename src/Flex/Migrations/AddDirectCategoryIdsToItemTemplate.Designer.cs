#nullable disable

namespace Flex.Migrations
{
    partial class AddDirectCategoryIdsToItemTemplate
    {
    }
}
