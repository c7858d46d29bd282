using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <summary>
    /// SaaS Platform Admin API anahtar kayitlari ve ithalat kaydi izlenebilirligi.
    /// </summary>
    public partial class AddPlatformAdminImport : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops both tables, permanently deleting every stored import record and
            // platform admin API key.
            migrationBuilder.DropTable(name: "AdminImportRecords");
            migrationBuilder.DropTable(name: "PlatformAdminApiKeys");
        }
    }
}
