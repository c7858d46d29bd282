using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260910104237_AddOrganizationBilling")]
    public partial class AddOrganizationBilling : Migration
    {
        /// <summary>
        /// EF Core's migration tooling creates this step through a parameterless constructor, so it
        /// must stay public and argument-free.
        /// </summary>
        public AddOrganizationBilling()
        {
        }
    }
}
