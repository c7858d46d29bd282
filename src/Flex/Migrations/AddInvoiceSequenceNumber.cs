/*
 * Declares an Entity Framework Core migration for ApplicationDbContext, found through its
 * attributes and ordered by the Migration identifier; the class itself has only an empty
 * constructor.
 */
using Flex.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251015205929_AddInvoiceSequenceNumber")]
    public partial class AddInvoiceSequenceNumber : Migration
    {
        /// <summary>
        /// Does no setup; EF Core creates migrations through a public parameterless constructor.
        /// </summary>
        public AddInvoiceSequenceNumber()
        {
        }
    }
}
