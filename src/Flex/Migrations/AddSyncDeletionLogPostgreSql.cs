/*
 * Declares a partial Entity Framework Core migration class; this part holds only an empty
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    public partial class AddSyncDeletionLog : Migration
    {
        /// <summary>
        /// Does nothing beyond the base Migration constructor.
        /// </summary>
        public AddSyncDeletionLog()
        {
        }
    }
}
