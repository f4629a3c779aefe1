/*
 * Tests how SyncWithPayRollRepo copies workflow requests into the payroll database, one request
 * type per test. Each test seeds rows with raw SQL through Run, calls a sync method with both
 * connection strings, then reads payroll and workflow tables back through Scalar. Across these
 * tests, a request without department approval is not copied, and a repeat pass does not add a
 * second payroll row even after IsSynced is reset. A cancel request undoes the payroll change of
 * the request it names.
 */
using DAL.Workflow.Repositories;
using SharedKernel.Workflow;
using Xunit;

namespace Workflow.Tests
{
    public class PayrollSyncTests : StandInTest
    {
        /// <summary>
        /// Shared start of a WF_MasterRequests insert; tests append value tuples in this column
        /// order. DepartmentApproval 1 marks a request approved, and MainType 1 together with a
        /// CancelRequestNumber marks a cancel of that request.
        /// </summary>
        private const string Approved = "insert into WF_MasterRequests (MasterRequestCode, RequestTypeCode, EmployeeCode, DepartmentApproval, MainType, CancelRequestNumber, RequestDate, RequestDateHijri, TrackCode, CreationDate) values ";

        /// <summary>
        /// Tests pass requestId 0 to let the repository choose which requests to sync, or an id to
        /// sync that one request. A new context on each call keeps passes apart.
        /// </summary>
        private void Sync(LUPRequestTypes type, ApproveRequestType mainType, long requestId = 0)
        {
            using var repo = new SyncWithPayRollRepo(CreateContext());
            repo.SyncRequestWithPayRoll((int)type, Workflow, Payroll, (int)mainType, requestId);
        }

        /// <summary>
        /// Reads the IsSynced flag the sync sets on a master request once its payroll change is
        /// written.
        /// </summary>
        private bool Synced(int masterRequestCode) => Scalar<bool>(Workflow, $"select IsSynced from WF_MasterRequests where MasterRequestCode={masterRequestCode}");

        /// <summary>
        /// Seeds a permission for employee 10. The doubled quote in the reason is SQL's escape for
        /// an apostrophe, which comes out in payroll as a backtick.
        /// </summary>
        private void Permission(int id, int mainType, int departmentApproval, int cancels = 0) =>
            Run(Workflow, "insert into WF_PermissionRequest (PermissionRequestId, EmployeeId, DepartmentApproval, HRApproval, MainType, CancelRequestNumber, Reason, PermissionsDate, TimeFrom, TimeTo, TotalMinutes, CurrentBalance, EquivalentDate) " +
                $"values ({id}, 10, {departmentApproval}, 0, {mainType}, {cancels}, 'doctor''s visit', '2026-01-05 00:00:00.000', '08:30:00', '10:00:00', 90, 12.5, '2026-01-10 00:00:00.000')");

        [Fact]
        public void PermissionIsAddedOnceAndRemovedByItsCancelRequest()
        {
            Permission(5, 0, 1);
            Permission(6, 0, 0);
            // Request 6 has DepartmentApproval 0, so it is never copied.
            Sync(LUPRequestTypes.Permission, ApproveRequestType.Request);
            Run(Workflow, "update WF_PermissionRequest set IsSynced = 0");
            // IsSynced was cleared just before, yet syncing request 5 again must not add a second
            // row, so the count below stays at 1.
            Sync(LUPRequestTypes.Permission, ApproveRequestType.Request, 5);
            // Times come back as hours and minutes only, and WebLinkSerial ties the row to request
            // id 5.
            Assert.Equal("08:30 10:00 doctor`s visit 0 1 2026-01-10 00:00:00.000", Scalar<string>(Payroll, "select TimeFrom || ' ' || TimeTo || ' ' || Reason || ' ' || Approved2 || ' ' || MySerial || ' ' || EquivalentDate from TimePermissions where WebLinkSerial=5"));
            Assert.Equal(1, Scalar<int>(Payroll, "select count(*) from TimePermissions"));
            Assert.True(Scalar<bool>(Workflow, "select IsSynced from WF_PermissionRequest where PermissionRequestId=5"));

            Permission(7, 1, 1, cancels: 5);
            // Request 7 is a cancel (MainType 1) naming request 5 in CancelRequestNumber, and
            // syncing it deletes the payroll row that request 5 added.
            Sync(LUPRequestTypes.Permission, ApproveRequestType.CancelRequest, 7);
            Assert.Equal(0, Scalar<int>(Payroll, "select count(*) from TimePermissions"));
        }

        [Fact]
        public void PermissionThatNeedsNoApprovalGetsHRApproval()
        {
            Permission(5, 0, 1);
            using (var repo = new SyncWithPayRollRepo(CreateContext()))
                repo.SyncPermissionRequestWithPayRoll(Workflow, Payroll, 0, false, 5);
            Assert.Equal("1 Permission dont need to approve", Scalar<string>(Payroll, "select Approved2 || ' ' || Approved2Comment from TimePermissions"));
        }

        [Fact]
        public void RenewContractKeepsTheOldContractAndHonoursTheDocumentedOnlyRule()
        {
            // The payroll employee starts on contract 1, and this expiry is what
            // ContractExpireDateOld must keep.
            Run(Payroll, "insert into Employees (EmployeeCode, ContractCode, ContractDate, ContractExpireDate) values (10, 1, '2024-01-01 00:00:00.000', '2025-12-31 00:00:00.000')");
            Run(Workflow, Approved + "(1, 3, 10, 1, 0, null, null, null, 0, null), (2, 3, 10, 1, 0, null, null, null, 0, null)");
            // The last value of each renewal ends up as DocumentationDone: request 1 is
            // undocumented, request 2 documented.
            Run(Workflow, "insert into WF_RenewContractRequests values (1, 2, '2026-01-01 00:00:00.000', '2026-12-31 00:00:00.000', 0), (2, 3, '2027-01-01 00:00:00.000', '2027-12-31 00:00:00.000', 1)");
            // With this rule set to True, the pass skips undocumented request 1 and applies only
            // request 2, moving the employee to contract 3.
            Run(Workflow, "insert into ConfigParameter values ('WF_TransferContractAfterDocumented', 'True')");
            Sync(LUPRequestTypes.RenewContract, ApproveRequestType.Request);
            Assert.False(Synced(1));
            Assert.True(Synced(2));
            Assert.Equal("1 2025-12-31 00:00:00.000 3 1", Scalar<string>(Payroll, "select ContractCodeOld || ' ' || ContractExpireDateOld || ' ' || ContractCodeNew || ' ' || DocumentationDone from ContractsRenewal"));
            Assert.Equal("3 2027-12-31 00:00:00.000 1449/08/03", Scalar<string>(Payroll, "select ContractCode || ' ' || ContractExpireDate || ' ' || ContractExpireDateHijri from Employees"));

            Run(Workflow, "update ConfigParameter set ConfigValue = 'False'");
            // With the rule off, undocumented request 1 goes through. Its renewal row takes the
            // employee's current contract 3 as the old code and 2 as the new one.
            Sync(LUPRequestTypes.RenewContract, ApproveRequestType.Request, 1);
            Assert.True(Synced(1));
            Assert.Equal("3 2 0", Scalar<string>(Payroll, "select ContractCodeOld || ' ' || ContractCodeNew || ' ' || DocumentationDone from ContractsRenewal where Serial = 2"));
        }

        [Fact]
        public void TransferAddsAPromotionOnceAndMovesTheEmployee()
        {
            Run(Payroll, "insert into Employees (EmployeeCode, SectionCode, PositionCode) values (10, 1, 1)");
            // Request 2 has DepartmentApproval 0, so its move to section 6, position 6 never
            // happens.
            Run(Workflow, Approved + "(1, 2, 10, 1, 0, null, '2026-01-05 00:00:00.000', '1447/07/16', 0, null), (2, 2, 10, 0, 0, null, '2026-02-05 00:00:00.000', null, 0, null)");
            Run(Workflow, "insert into WF_TransferRequest (MasterRequestCode, NewSectionCode, NewPositionCode, OldSectionCode, OldPositionCode, TransferType) values (1, 4, 5, 1, 1, 3), (2, 6, 6, 1, 1, 3)");
            Sync(LUPRequestTypes.Transfer, ApproveRequestType.Request);
            Run(Workflow, "update WF_MasterRequests set IsSynced = 0");
            // After the reset, this second pass adds no second promotion (Scalar would throw on
            // two rows) and leaves the flag of request 1 at 0.
            Sync(LUPRequestTypes.Transfer, ApproveRequestType.Request);
            // TransferType 3 becomes PromotionReasonCode, and the old and new section and position
            // come from the transfer row.
            Assert.Equal("1 1 4 5 3", Scalar<string>(Payroll, "select OldSection || ' ' || OldPosition || ' ' || NewSection || ' ' || NewPosition || ' ' || PromotionReasonCode from Promotions"));
            Assert.Equal("4 5", Scalar<string>(Payroll, "select SectionCode || ' ' || PositionCode from Employees"));
            Assert.False(Synced(1));
        }

        [Fact]
        public void AssignmentAddsASubContract()
        {
            Run(Workflow, Approved + "(1, 4, 10, 1, 0, null, null, null, 0, null)");
            Run(Workflow, "insert into WF_AssignmentRequests (MasterRequestCode, Notes, ContractStartDate, ContractEndDate, SubContractCode, Amount) values (1, 'Site work', '2026-01-01 00:00:00.000', '2026-03-31 00:00:00.000', 8, 1500.25)");
            Sync(LUPRequestTypes.Assignment, ApproveRequestType.Request, 1);
            // EmployeeCode comes from the master request and AssignmentTitle from Notes, while
            // RecordAddBy is a fixed marker.
            Assert.Equal("10 8 Site work 1500.25 WEB Request", Scalar<string>(Payroll, "select EmployeeCode || ' ' || SubContractCode || ' ' || AssignmentTitle || ' ' || Amount || ' ' || RecordAddBy from EmployeesSubContracts"));
            Assert.True(Synced(1));
        }

        [Fact]
        public void SocialCareAddsALoanForTheEmployeeShare()
        {
            Run(Workflow, Approved + "(1, 5, 10, 1, 0, null, '2026-01-05 00:00:00.000', null, 4, '2026-01-04 00:00:00.000')");
            Run(Workflow, "insert into Employees values (10, 2)");
            Run(Workflow, "insert into WF_SocialCareTypes values (1, 40, 7, 3)");
            Run(Workflow, "insert into WF_SocialCareRequest values (1, 1, 3086.4197, 12, 'Surgery')");
            Sync(LUPRequestTypes.SocialCare, ApproveRequestType.Request);
            // The loan covers the employee's share: 3086.4197 × 40 / 100 = 1234.56788, which shows
            // as 1234.568. It is spread over the request's 12 installments, with band 7 taken from
            // the care type.
            Assert.Equal("1234.568 12.0 7 1 2", Scalar<string>(Payroll, "select LoanAmount || ' ' || NumberOfInstallments || ' ' || BandCode || ' ' || WebLinkSerial || ' ' || InstallmentTypeCode from LoansRequests"));
            Assert.True(Synced(1));
        }

        [Fact]
        public void BackToWorkMakesTheEmployeeActiveAgain()
        {
            Run(Payroll, "insert into Employees (EmployeeCode, HRStatusCode, ResignationCode) values (10, 2, 4)");
            Run(Payroll, "insert into EmployeesExtend values (10, null, 1, '2025-06-01 00:00:00.000', '1446/12/05')");
            Run(Workflow, Approved + "(1, 6, 10, 1, 0, null, null, null, 0, '2026-01-04 00:00:00.000')");
            Run(Workflow, "insert into WF_BackToWorkRequest values (1, '2026-01-05 00:00:00.000', '1447/07/16', 'Back')");
            Sync(LUPRequestTypes.BackToWork, ApproveRequestType.Request, 1);
            // Returning to work sets HR status from 2 to 1 and resignation code from 4 to 0, and
            // ChangeHRStatus records that move against request 1.
            Assert.Equal("1 0", Scalar<string>(Payroll, "select HRStatusCode || ' ' || ResignationCode from Employees"));
            // LastStartDate becomes the back-to-work date, TempResignationDateUse becomes 0 and
            // TempResignationDate ends up empty.
            Assert.Equal("2026-01-05 00:00:00.000 0", Scalar<string>(Payroll, "select LastStartDate || ' ' || TempResignationDateUse || ifnull(TempResignationDate, '') from EmployeesExtend"));
            Assert.Equal("2 1 1", Scalar<string>(Payroll, "select OldStatus || ' ' || NewStatus || ' ' || ResignationRequestNumber from ChangeHRStatus"));
            Assert.True(Synced(1));
        }

        [Fact]
        public void BudgetIsWrittenAndItsCancelRestoresIt()
        {
            // Position 1 starts with a budget of 5.
            Run(Payroll, "insert into BudgetAll values (2026, 1, 3, 1, 5, null)");
            Run(Workflow, Approved + "(1, 7, 10, 1, 0, null, null, null, 0, null), (2, 7, 10, 1, 1, 1, null, null, 0, null)");
            Run(Workflow, "insert into WF_ManpowerBudgetRequest values (1, 2026, 1, 3)");
            Run(Workflow, "insert into WF_ManpowerBudgetRequestDetails values (1, 1, 8), (1, 2, 4)");
            Sync(LUPRequestTypes.Budgeting, ApproveRequestType.Request);
            // A pass with requestId 0 records no budget history; budgets change only in the
            // targeted syncs below.
            Assert.Equal(0, Scalar<int>(Payroll, "select count(*) from BudgetHistory"));

            Sync(LUPRequestTypes.Budgeting, ApproveRequestType.Request, 1);
            // Request 1 overwrites position 1 (5 becomes 8) and adds a line for position 2, and
            // the replaced 5 goes to BudgetHistory.
            Assert.Equal("1:8 2:4", Scalar<string>(Payroll, "select group_concat(PositionCode || ':' || Budget, ' ') from BudgetAll"));
            Assert.Equal("1:5", Scalar<string>(Payroll, "select group_concat(PositionCode || ':' || Budget, ' ') from BudgetHistory"));

            // Cancel request 2 names request 1, so position 1 goes back to 5 and the position 2
            // line that request 1 added is removed.
            Sync(LUPRequestTypes.Budgeting, ApproveRequestType.CancelRequest, 2);
            Assert.Equal("1:5", Scalar<string>(Payroll, "select group_concat(PositionCode || ':' || Budget, ' ') from BudgetAll"));

            // Two later requests on the same line: cancelling the latest restores the one before it.
            Run(Workflow, Approved + "(3, 7, 10, 1, 0, null, null, null, 0, null), (4, 7, 10, 1, 0, null, null, null, 0, null), (5, 7, 10, 1, 1, 4, null, null, 0, null)");
            Run(Workflow, "insert into WF_ManpowerBudgetRequest values (3, 2026, 1, 3), (4, 2026, 1, 3)");
            Run(Workflow, "insert into WF_ManpowerBudgetRequestDetails values (3, 1, 9), (4, 1, 7)");
            Sync(LUPRequestTypes.Budgeting, ApproveRequestType.Request, 3);
            Sync(LUPRequestTypes.Budgeting, ApproveRequestType.Request, 4);
            Sync(LUPRequestTypes.Budgeting, ApproveRequestType.CancelRequest, 5);
            Assert.Equal("1:9", Scalar<string>(Payroll, "select group_concat(PositionCode || ':' || Budget, ' ') from BudgetAll"));
        }

        [Fact]
        public void VacationIsAddedOnceAndWaitsForThePreviousPeriodToClose()
        {
            // AddBy 3 resolves through SecurityUser to the user name that is copied into
            // Vacations.
            Run(Workflow, "insert into SecurityUser values (3, 'hr.clerk')");
            // Request 2 is a cancel-type row (MainType 1) for another employee and an earlier
            // period, with no dates and no comment.
            Run(Workflow, "insert into WF_VacationRequest (VacationRequestId, EmployeeId, VacationTypeId, FromDate, ToDate, Comment, AddBy, DepartmentApproval, MainType, ShowVacationTime, UnitNumber, PYear, Period, EffectDaysCount) values " +
                "(1, 10, 2, '2026-02-01 00:00:00.000', '2026-02-05 00:00:00.000', 'Family''s trip', 3, 1, 0, 0, 1, 2026, 2, 5), (2, 11, 2, null, null, null, 3, 1, 1, 1, 1, 2026, 1, 0)");
            using (var repo = new SyncWithPayRollRepo(CreateContext()))
            {
                // One repository serves all three passes, and Closing rows are added between them
                // to let waiting requests through.
                repo.SyncVacationRequestWithPayRoll(Workflow, Payroll, 0, 1);
                Run(Payroll, "insert into Closing values (2026, 12)");
                repo.SyncVacationRequestWithPayRoll(Workflow, Payroll, 0, 1);
                // With this Closing row in place, request 1 appears in Vacations once, with
                // DaysCount taken from EffectDaysCount, while request 2 is still unsynced.
                Assert.Equal("1 10 5 Family`s trip hr.clerk", Scalar<string>(Payroll, "select Serial || ' ' || EmployeeCode || ' ' || DaysCount || ' ' || Comment || ' ' || AddByUserName from Vacations"));
                Assert.Equal(0, Scalar<int>(Workflow, "select IsSynced from WF_VacationRequest where VacationRequestId=2"));

                Run(Payroll, "insert into Closing values (2025, 12)");
                Run(Workflow, "update WF_VacationRequest set IsSynced = 0");
                // After the second Closing row and an IsSynced reset, this pass adds request 2
                // under the next Serial with a fixed comment and does not copy request 1 again.
                repo.SyncVacationRequestWithPayRoll(Workflow, Payroll, 0, 1);
            }
            Assert.Equal("1:1:Family`s trip 2:2:Cancel Request", Scalar<string>(Payroll, "select group_concat(WebLinkSerial || ':' || Serial || ':' || Comment, ' ') from Vacations"));
            Assert.Equal(2, Scalar<int>(Workflow, "select count(*) from WF_VacationRequest where IsSynced = 1"));
        }
    }
}
