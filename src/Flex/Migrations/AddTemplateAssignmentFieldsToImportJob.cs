/*
 * Entity Framework Core migration that adds two columns to the import_jobs table in Up and drops
 * the same two in Down: a nullable text column and a non-null boolean column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;

using Microsoft.EntityFrameworkCore.Migrations;



namespace Flex.Migrations

{
    /// <inheritdoc />

    [DbContext(typeof(Flex.Data.ApplicationDbContext))]

    [Migration("20260310031703_AddTemplateAssignmentFieldsToImportJob")]

    public partial class AddTemplateAssignmentFieldsToImportJob : Migration

    {

        /// <inheritdoc />

        protected override void Up(MigrationBuilder migrationBuilder)

        {

            // Nullable, so rows already in import_jobs need no value and hold null after the
            // migration runs.
            migrationBuilder.AddColumn<string>(

                name: "AssignedTemplateId",

                table: "import_jobs",

                type: "text",

                nullable: true);



            // A non-null column added to a table with rows needs a default, so every existing row
            // gets false.
            migrationBuilder.AddColumn<bool>(

                name: "SkipTemplateMatching",

                table: "import_jobs",

                type: "boolean",

                nullable: false,

                defaultValue: false);

        }



        /// <inheritdoc />

        protected override void Down(MigrationBuilder migrationBuilder)

        {

            // Rolling back removes the columns with whatever values they hold, so that data is
            // lost.
            migrationBuilder.DropColumn(

                name: "AssignedTemplateId",

                table: "import_jobs");



            migrationBuilder.DropColumn(

                name: "SkipTemplateMatching",

                table: "import_jobs");

        }

    }

}
