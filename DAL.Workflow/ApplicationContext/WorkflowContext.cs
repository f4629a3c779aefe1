using Microsoft.EntityFrameworkCore;
using Models.Workflow;

namespace DAL.Workflow.ApplicationContext
{
    /// <summary>
    /// The workflow (branch) database. Its tables come from Workflow.sql; the migrations add none.
    /// </summary>
    public class WorkflowContext : DbContext
    {
        public WorkflowContext(DbContextOptions<WorkflowContext> options) : base(options)
        {
        }

        public DbSet<OverTimeRequest> OverTimeRequests { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<OverTimeRequest>().ToTable("WF_OverTimeRequest");
        }
    }
}
