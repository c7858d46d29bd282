using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations;

[DbContext(typeof(Flex.Data.ApplicationDbContext))]
[Migration("20261111214004_AddLeadWriteBack")]
public partial class AddLeadWriteBack : Migration
{
    /// <summary>
    /// EF Core creates migrations by reflection, which needs a public parameterless constructor.
    /// </summary>
    public AddLeadWriteBack()
    {
    }
}
