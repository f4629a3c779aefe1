// The caller's side, as the web application calls these parts: it creates the real classes and
// calls each public job. Settings, one place: WORKFLOW_DATA, the data folder that holds Workflow.db
// (default ./data), and SQLSERVER, the SQL Server address (default the stand-in's, 127.0.0.1,14330).
//   migrate
//   overtime page <number> <size> | records <count>  [sort <Column>] [dir asc|desc] [Property=value ...]
//   sync <requestType> <mainType> [requestId]
//   permission <mainType> <needApprove> [requestId]
//   vacation <mainType> [unitNumber]
using BLL.Workflow.AppServices.AdministrativeRequests;
using DAL.Workflow.ApplicationContext;
using DAL.Workflow.Repositories;
using Microsoft.EntityFrameworkCore;
using Models.Workflow.AdministrativeRequests.Dto;
using SharedKernel.Global.ViewModels;
using SharedKernel.Workflow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

public static class Program
{
    /// <summary>
    /// A relative folder such as the default "data" resolves against the working directory.
    /// </summary>
    private static readonly string DataFolder = Environment.GetEnvironmentVariable("WORKFLOW_DATA") ?? "data";
    private static readonly string SqlServer = Environment.GetEnvironmentVariable("SQLSERVER") ?? "127.0.0.1,14330";
    /// <summary>
    /// Both connection strings point at the same server and differ only in Initial Catalog.
    /// </summary>
    private static readonly string WorkflowConnection = $"Data Source={SqlServer};Initial Catalog=Workflow;User ID=sa;Password=stand-in";
    private static readonly string PayrollConnection = $"Data Source={SqlServer};Initial Catalog=Payroll;User ID=sa;Password=stand-in";

    /// <summary>
    /// The EF context opens the SQLite file Workflow.db in DataFolder, while the sync commands also
    /// get the SQL Server strings above, so one command can reach both engines.
    /// </summary>
    private static WorkflowContext CreateContext() => new WorkflowContext(new DbContextOptionsBuilder<WorkflowContext>()
        .UseSqlite($"Data Source={Path.Combine(DataFolder, "Workflow.db")}", sqlite => sqlite.MigrationsAssembly("Migrations.Workflow")).Options);

    /// <summary>
    /// A missing argument gives 0, the same as requestId's default; a word that is not a number
    /// throws FormatException.
    /// </summary>
    private static long Optional(string[] args, int index) => args.Length > index ? long.Parse(args[index]) : 0;

    public static async Task Main(string[] args)
    {
        // With no arguments, args[0] throws IndexOutOfRangeException; an unknown command matches
        // no case and does nothing.
        switch (args[0])
        {
            case "migrate":
                using (var context = CreateContext())
                {
                    // The pending list is read before Migrate, because afterwards nothing is
                    // pending, so the printed count is what was applied.
                    var pending = context.Database.GetPendingMigrations().ToList();
                    context.Database.Migrate();
                    Console.WriteLine($"applied {pending.Count}: {string.Join(", ", pending)}");
                }
                break;
            case "overtime":
                await ListOverTime(args);
                break;
            case "sync":
                // Enum.Parse takes a name or a number, so "Transfer" and "2" both give code 2.
                using (var repo = new SyncWithPayRollRepo(CreateContext()))
                    repo.SyncRequestWithPayRoll((int)Enum.Parse<LUPRequestTypes>(args[1]), WorkflowConnection, PayrollConnection, int.Parse(args[2]), Optional(args, 3));
                break;
            case "permission":
                using (var repo = new SyncWithPayRollRepo(CreateContext()))
                    repo.SyncPermissionRequestWithPayRoll(WorkflowConnection, PayrollConnection, int.Parse(args[1]), bool.Parse(args[2]), Optional(args, 3));
                break;
            case "vacation":
                using (var repo = new SyncWithPayRollRepo(CreateContext()))
                    repo.SyncVacationRequestWithPayRoll(WorkflowConnection, PayrollConnection, int.Parse(args[1]), Optional(args, 2));
                break;
        }
    }

    private static async Task ListOverTime(string[] args)
    {
        var paging = new PagingModel<int>();
        // "page 2 10" sets PageNumber 2 and PageSize 10; "records 5" sets only RecordSets, leaving
        // the page fields at 0.
        if (args[1] == "page") (paging.PageNumber, paging.PageSize) = (int.Parse(args[2]), int.Parse(args[3]));
        else paging.RecordSets = int.Parse(args[2]);
        var filter = new List<KeyValuePair<string, int>>();
        // Options start after the mode's numbers: at index 4 after page, and at index 3 after
        // records.
        for (var i = args[1] == "page" ? 4 : 3; i < args.Length; i++)
        {
            // sort and dir consume the next word; any other word is split at '=' into a property
            // name and an int value, so "Status=2" gives ("Status", 2), and in "A=1=2" only the 1
            // is used.
            if (args[i] == "sort") paging.OrderByColumn = args[++i];
            else if (args[i] == "dir") paging.OrderBy = args[++i];
            else filter.Add(KeyValuePair.Create(args[i].Split('=')[0], int.Parse(args[i].Split('=')[1])));
        }
        paging.Element = filter;

        // The unit of work, and with it the context, is disposed when the method ends, after the
        // rows are printed.
        using var unitOfWork = new UnitOfWork(CreateContext());
        // Each column is copied one by one; a column left out of this projection stays at its
        // default in the grid row.
        var result = await new OverTimeRequestAppService(unitOfWork).GetAllRequestsApp(request => new OverTimeRequestGridDto
        {
            OverTimeRequestId = request.OverTimeRequestId,
            EmployeeCode = request.EmployeeCode,
            RequestDate = request.RequestDate,
            Hours = request.Hours,
            Status = request.Status,
            LastUpdateDate = request.LastUpdateDate
        }, paging);
        // Sort column and direction are printed as given, and blank when they were not supplied.
        Console.WriteLine($"sorted by {paging.OrderByColumn} {paging.OrderBy}; {result.TotalCount} in all");
        foreach (var row in result.Items)
            Console.WriteLine($"{row.OverTimeRequestId}\temployee {row.EmployeeCode}\t{row.RequestDate:yyyy-MM-dd}\t{row.Hours} h\tstatus {row.Status}\tchanged {row.LastUpdateDate:yyyy-MM-dd HH:mm}");
    }
}
