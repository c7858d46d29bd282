#pragma warning disable CS8981, IDE1006

namespace Flex.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Flex.Data.ApplicationDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20251208174041_AddShippedWithoutTrackingToSalesOrderTransfer")]
    public partial class AddShippedWithoutTrackingToSalesOrderTransfer : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
