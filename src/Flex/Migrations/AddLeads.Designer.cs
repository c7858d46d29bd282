using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations;

/// <summary>
/// Migration to add Leads table
/// </summary>
[DbContext(typeof(ApplicationDbContext))]
[Migration("20261110220345_AddLeads")]
public partial class AddLeads : Migration
{
    /// <summary>
    /// Constructor
    /// </summary>
    public AddLeads()
    {
    }
}
