using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using DAL.Workflow.ApplicationContext;

#nullable disable

namespace Migrations.Workflow.Migrations
{
    public partial class updateJobOfferRequest : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Down is empty as well, so rolling back past this migration changes no schema.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
