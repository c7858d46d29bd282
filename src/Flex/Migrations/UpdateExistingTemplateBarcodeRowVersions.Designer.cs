using System.Security.Cryptography;
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251113182002_UpdateExistingTemplateBarcodeRowVersions")]
    public partial class UpdateExistingTemplateBarcodeRowVersions : Migration
    {
    }
}
