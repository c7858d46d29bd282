namespace Flex.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(Flex.Data.ApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260228193732_AddJobItemIdToLocationTransferItem")]
    public partial class AddJobItemIdToLocationTransferItem : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
