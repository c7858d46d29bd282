using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251201015212_AddHasSeenTutorialToUser")]
    public partial class AddHasSeenTutorialToUser : Migration
    {
        public AddHasSeenTutorialToUser()
        {
        }
    }
}
