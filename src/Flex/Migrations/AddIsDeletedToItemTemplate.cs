using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <summary>
    /// Adds the missing IsDeleted column to the ItemTemplates table
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260113211912_AddIsDeletedToItemTemplate")]
    public partial class AddIsDeletedToItemTemplate : Migration
    {
    }
}
