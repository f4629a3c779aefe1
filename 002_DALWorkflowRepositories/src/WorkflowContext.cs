using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Models.Workflow;

namespace DAL.Workflow.ApplicationContext
{
    /// <summary>
    /// The workflow (branch) database. Its tables come from Workflow.sql; the migrations add none,
    /// so the model is knowingly ahead of them.
    /// </summary>
    public class WorkflowContext : DbContext
    {
        public WorkflowContext(DbContextOptions<WorkflowContext> options) : base(options)
        {
        }

        public DbSet<OverTimeRequest> OverTimeRequests { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<OverTimeRequest>().ToTable("WF_OverTimeRequest");
        }
    }
}
