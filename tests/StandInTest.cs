/*
 * Sets up, for each test, a TdsServer over a temporary folder, connection strings for its Workflow
 * and Payroll catalogs, an EF Core context on the Workflow database file, and Dapper helpers that
 * run raw SQL over those strings.
 */
using DAL.Workflow.ApplicationContext;
using DALTATO.Dapper;
using Microsoft.EntityFrameworkCore;
using Stubs.SqlServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Workflow.Tests
{
    /// <summary>
    /// Each test gets a new data folder with both databases made from their schemas, and the SQL
    /// Server stand-in over them on a free port.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        private readonly string _data = Directory.CreateTempSubdirectory().FullName;
        private readonly TdsServer _server;
        protected readonly string Workflow, Payroll;

        protected StandInTest()
        {
            // Port 0 lets the server pick its port, which both connection strings then read back
            // through Port. Each catalog name maps to the schema script it is built from.
            _server = new TdsServer(0, _data, new Dictionary<string, string> { ["Workflow"] = "Workflow.sql", ["Payroll"] = "Payroll.sql" });
            Workflow = $"Data Source=127.0.0.1,{_server.Port};Initial Catalog=Workflow;User ID=sa;Password=test";
            Payroll = $"Data Source=127.0.0.1,{_server.Port};Initial Catalog=Payroll;User ID=sa;Password=test";
        }

        /// <summary>
        /// Opens Workflow.db in the data folder with SQLite directly, not through the server, and
        /// names the migrations assembly so Database.Migrate can find the migrations.
        /// </summary>
        protected WorkflowContext CreateContext() => new WorkflowContext(new DbContextOptionsBuilder<WorkflowContext>()
            .UseSqlite($"Data Source={Path.Combine(_data, "Workflow.db")}", sqlite => sqlite.MigrationsAssembly("Migrations.Workflow")).Options);

        protected static void Run(string connectionString, string sql) => DapperDataLayer.Execute(connectionString, sql);

        /// <summary>
        /// SingleOrDefault gives default for no rows and throws on more than one, so a scalar check
        /// on a table also asserts that it holds a single row.
        /// </summary>
        protected static T Scalar<T>(string connectionString, string sql) => DapperDataLayer.Query<T>(connectionString, sql, null).SingleOrDefault();

        public void Dispose() => _server.Dispose();
    }
}
