using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260923053459_AddApiKeyExpiryAndIpAllowList")]
    public partial class AddApiKeyExpiryAndIpAllowList : Migration
    {
    }
}
