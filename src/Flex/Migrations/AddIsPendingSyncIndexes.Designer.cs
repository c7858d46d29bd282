using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260607002648_AddIsPendingSyncIndexes")]
    public partial class AddIsPendingSyncIndexes : Migration
    {
        public AddIsPendingSyncIndexes()
        {
        }
    }
}
