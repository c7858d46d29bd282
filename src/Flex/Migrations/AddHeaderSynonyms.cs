#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260108233128_AddHeaderSynonyms")]
    public partial class AddHeaderSynonyms : Migration
    {
    }
}
