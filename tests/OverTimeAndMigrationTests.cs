/*
 * Tests the overtime request grid query and the Workflow migrations against a fresh database for
 * each test. Grid runs OverTimeRequestAppService.GetAllRequestsApp with a projection into
 * OverTimeRequestGridDto. The migration test applies the migrations and reads back their history.
 */
using BLL.Workflow.AppServices.AdministrativeRequests;
using DAL.Workflow.Repositories;
using Microsoft.EntityFrameworkCore;
using Models.Workflow;
using Models.Workflow.AdministrativeRequests.Dto;
using SharedKernel.Global.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Workflow.Tests
{
    public class OverTimeAndMigrationTests : StandInTest
    {
        /// <summary>
        /// Builds a new unit of work on each call, so every query reads only what earlier steps
        /// saved. The caller keeps the paging model, and the test reads it again after the call.
        /// </summary>
        private async Task<PagingResult<OverTimeRequestGridDto>> Grid(PagingModel<int> paging)
        {
            using var unitOfWork = new UnitOfWork(CreateContext());
            return await new OverTimeRequestAppService(unitOfWork).GetAllRequestsApp(r => new OverTimeRequestGridDto
            {
                OverTimeRequestId = r.OverTimeRequestId, EmployeeCode = r.EmployeeCode, Hours = r.Hours, LastUpdateDate = r.LastUpdateDate
            }, paging);
        }

        [Fact]
        public async Task GridFiltersSortsAndPages()
        {
            using (var context = CreateContext())
            {
                foreach (var (id, employee, changed) in new[] { (1, 10, 2), (2, 11, 3), (3, 10, 1), (4, 10, 4) })
                    context.OverTimeRequests.Add(new OverTimeRequest { OverTimeRequestId = id, EmployeeCode = employee, Hours = id, RequestDate = new DateTime(2026, 1, id), LastUpdateDate = new DateTime(2026, changed, 1) });
                context.SaveChanges();
            }

            // No sort is given, so the service writes its defaults into this same model.
            // Descending LastUpdateDate (months 4, 3, 2, 1) orders the ids 4, 2, 1, 3, so page 2
            // of size 2 holds ids 1 and 3, while TotalCount still counts all four.
            var paging = new PagingModel<int> { PageNumber = 2, PageSize = 2 };
            var page = await Grid(paging);
            Assert.Equal(("LastUpdateDate", "desc"), (paging.OrderByColumn, paging.OrderBy));
            Assert.Equal(new[] { 1, 3 }, page.Items.Select(r => r.OverTimeRequestId));
            Assert.Equal(4, page.TotalCount);

            // The EmployeeCode 10 filter leaves ids 1, 3 and 4, sorted ascending by Hours, which
            // equals the id. The test expects RecordSets = 3 to return those three even though
            // page 5 of size 1 would fall past the end.
            var records = await Grid(new PagingModel<int> { RecordSets = 3, PageNumber = 5, PageSize = 1, OrderByColumn = "Hours", OrderBy = "asc", Element = new[] { KeyValuePair.Create("EmployeeCode", 10) } });
            Assert.Equal(new[] { 1, 3, 4 }, records.Items.Select(r => r.OverTimeRequestId));
            Assert.Equal(3, records.TotalCount);
        }

        [Fact]
        public void MigrationsAreAppliedInDateOrderAndRecorded()
        {
            using var context = CreateContext();
            // Expects exactly these two migrations to be recorded, in this order, with none left
            // pending.
            context.Database.Migrate();
            Assert.Equal(new[] { "20230731122602_updateJobOfferRequest", "20250422113209_FingerAreaProjectTables" }, context.Database.GetAppliedMigrations());
            Assert.Empty(context.Database.GetPendingMigrations());
        }
    }
}
