/*
 * Declares an Entity Framework Core migration class; the only member here is an empty constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    public partial class MakePaymentRowVersionNullable : Migration
    {
        /// <summary>
        /// Parameterless and empty, so creating this migration sets no state of its own.
        /// </summary>
        public MakePaymentRowVersionNullable()
        {
        }
    }
}
