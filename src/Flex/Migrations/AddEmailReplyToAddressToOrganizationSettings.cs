using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260630234008_AddEmailReplyToAddressToOrganizationSettings")]
    public partial class AddEmailReplyToAddressToOrganizationSettings : Migration
    {
    }
}
