#pragma warning disable IDE1006 // Naming Styles

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations {
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260310033828_AddSplitColumnsFieldsToImportJob")]
    public partial class AddSplitColumnsFieldsToImportJob : Migration { }
}
