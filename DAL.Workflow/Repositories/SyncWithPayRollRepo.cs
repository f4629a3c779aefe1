/*
 * Copies approved workflow requests from a branch database into payroll tables, then marks them as
 * synced in the branch database. Most sync methods work the same way. They select pending rows
 * through DapperDataLayer, then give each row its own TransactionScope and payroll SqlConnection.
 * Inside that scope they check for an existing payroll row, write the new data, and commit only
 * when the key write touched a row. The IsSynced flag on WF_PermissionRequest, WF_VacationRequest
 * or WF_MasterRequests is set after the scope ends, so a later run skips rows already carried
 * over. SyncRequestWithPayRoll routes master requests by type. The budget methods instead upsert
 * or roll back BudgetAll rows with no scope and no synced flag.
 */
using DAL.Workflow.ApplicationContext;
using DAL.Workflow.Entities;
using DAL.Workflow.Entities.RecruitRequests;
using DAL.Workflow.IRepositories;
using DAL.Workflow.Models;
using Dapper;
using System.Data.SqlClient;
using DALTATO.Dapper;
using SharedKernel.Global.Helper;
using SharedKernel.Workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Transactions;

namespace DAL.Workflow.Repositories
{
    /// <summary>
    /// Holds the payroll sync logic for permissions, vacations and master requests. The branch and
    /// payroll connection strings are passed to each call rather than stored.
    /// </summary>
    public class SyncWithPayRollRepo : ISyncWithPayRollRepo, IDisposable
    {
        /// <summary>
        /// Owned by this repository: released and set to null by Dispose(bool), so it must not be
        /// used after disposal.
        /// </summary>
        private WorkflowContext _context;

        /// <summary>
        /// Handles both new permission requests and cancellations, chosen by mainType.
        /// permissionRequestId above zero limits the run to that one request; zero or less syncs
        /// every pending request. When permissionNeedApprove is false, each inserted payroll row is
        /// written as already HR-approved.
        /// </summary>
        public void SyncPermissionRequestWithPayRoll(string branchConnectionString, string payrollConnectionString, int mainType, bool permissionNeedApprove, long permissionRequestId)
        {
            //WF_PermissionRequest
            //TO sync add new and cancel type
            if (mainType == (int)ApproveRequestType.CancelRequest)
            {
                SyncCancelPermissionRequestWithPayRoll(branchConnectionString, payrollConnectionString, permissionNeedApprove, permissionRequestId);
                return;
            }

            // The column list must match the PermissionRequestModel properties that Dapper fills
            // by name; Reason is wrapped in isnull so the Replace call in the mapping never sees
            // null.
            var requestQuery = new StringBuilder();
            requestQuery.AppendLine(" SELECT PermissionRequestId ,EmployeeId ,AddBy ,AddDate ,DepartmentApproval ,HRApproval ,HRApprovalUserId ,HRApprovalDate ");
            requestQuery.AppendLine(" ,HRApprovalComment ,MainType ,Status ,CancelRequestNumber ,AddDateHijri ,HRApprovalDateHijri ,TrackCode ");
            requestQuery.AppendLine(" ,isnull(Reason,'') Reason ,PermissionsDate ,TimeFrom ,TimeTo ,TotalMinutes ,TotalMinutesActual ,LastChangeBy ");
            requestQuery.AppendLine(" ,ChangeDate ,ComeLateOrOutEarly ,TimePermissionCode ,Closed ,EquivalentDate ,CurrentBalance ,NewBalance ,PermissionsDateHijri ");
            requestQuery.AppendLine(" ,PYear ,Period,InsteadTimeSignCode,PartShiftNo  ");
            requestQuery.AppendLine(" FROM dbo.WF_PermissionRequest  ");
            // Pending means department-approved, a new request (MainType 0), not yet synced, not
            // closed and not itself cancelled.
            requestQuery.AppendLine("  where  DepartmentApproval=1  and MainType=0 and IsSynced=0 and  (Closed is null or Closed=0) and  (CancelRequestNumber is null or CancelRequestNumber=0)");
            // The id is formatted into the SQL text as a long, so only digits and a sign can reach
            // the query here.
            if (permissionRequestId > 0)
            {
                requestQuery.AppendLine(string.Format(" and PermissionRequestId={0} ", permissionRequestId));
            }
            // Reads from the branch database only; nothing is written until the per-item loop.
            var permissionRequests = DapperDataLayer.Query<PermissionRequestModel>(branchConnectionString, requestQuery.ToString(), null).ToList();

            // No pending requests means no payroll connection is opened at all.
            if (permissionRequests.Count == 0) return;



            // Reshapes branch rows into the payroll TimePermissions layout. WebLinkSerial carries
            // the branch request id, narrowed to int, and is the key used later for the duplicate
            // check and the IsSynced update. TimeFrom and TimeTo keep only the first five
            // characters of their text form, so "08:30:00" becomes "08:30"; text shorter than five
            // characters makes Substring throw. Apostrophes in Reason become backticks.
            var timePermissions = permissionRequests.Select(s => new TimePermissionsModel
            {
                WebLinkSerial = (int)s.PermissionRequestId,
                EmployeeCode = s.EmployeeId,
                PermissionsDate = s.PermissionsDate,
                TimeFrom = s.TimeFrom.ToString().Substring(0, 5),
                TimeTo = s.TimeTo.ToString().Substring(0, 5),
                TotalMinutes = s.TotalMinutes,
                MainType = s.MainType,
                Status = s.Status,
                TotalMinutesActual = s.TotalMinutesActual,
                CurrentBalance = s.CurrentBalance,
                NewBalance = s.NewBalance,
                PermissionsDateHijri = s.PermissionsDateHijri,
                Approved1 = s.DepartmentApproval,
                Approved2 = s.HRApproval,
                Approved2Comment = s.HRApprovalComment,
                Approved2Date = s.HRApprovalDate,
                Closed = s.Closed,
                EquivalentDate = s.EquivalentDate,
                ComeLateOrOutEarly = s.ComeLateOrOutEarly,
                TimePermissionCode = s.TimePermissionCode,
                Period = s.Period,
                PYear = s.PYear,
                ChangeDate = s.ChangeDate,
                AddDate=s.AddDate,
                Reason=s.Reason.Replace("'", "`"),
                InsteadOfTimeSignCode = (byte?)s.InsteadTimeSignCode,
                PartCode = s.PartShiftNo
            }).ToList();


            // Each request gets its own scope, so one failing insert does not undo requests
            // already committed earlier in the loop.
            foreach (var item in timePermissions)
            {
                // Both counters are reset per item and read after the connection closes to decide
                // whether to commit.
                int row = 0, existingRows = 0;
                // The SqlConnection opened inside enlists in this ambient transaction, so the
                // existence check, the MAX read and the insert commit or roll back together.
                using (var tran = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (var con = new SqlConnection(payrollConnectionString))
                    {
                        // Counts payroll rows already linked to this branch request; any match
                        // means an earlier run inserted it, and the insert is skipped.
                        existingRows = con.Query<int>("SELECT  MySerial from dbo.TimePermissions where WebLinkSerial=@WebLinkSerial ", new { WebLinkSerial = item.WebLinkSerial }).Count();
                        if (existingRows == 0)
                        {
                            // Fills the HR approval fields only on this new-insert path, with
                            // approval 1, a fixed comment and today's UTC date with the time cut
                            // off.
                            if (permissionNeedApprove == false)
                            {
                                item.Approved2 = 1;
                                item.Approved2Comment = "Permission dont need to approve";
                                item.Approved2Date = DateTime.UtcNow.Date;
                            }

                            // The next serial is the current maximum plus one; isnull makes an
                            // empty table start at 1, and a maximum of 41 gives 42.
                            item.MySerial = con.Query<int>("SELECT  isnull(Max(MySerial),0) from dbo.TimePermissions ").FirstOrDefault() + 1;
                            // MDT uses local server time, whereas Approved2Date above uses UTC.
                            item.MDT = DateTime.Now;
                            StringBuilder query2 = new StringBuilder();
                            query2.AppendLine(" INSERT INTO dbo.TimePermissions ");
                            query2.AppendLine("  (MySerial ,EmployeeCode ,Reason ,PermissionsDate ,TimeFrom ,TimeTo ,TotalMinutes ,TotalMinutesActual ");
                            query2.AppendLine("       ,AddDate  ,ChangeDate ,MainType ,ComeLateOrOutEarly ,TimePermissionCode ,Closed ,EquivalentDate ");
                            query2.AppendLine("   ,Approved1 ,Approved1Date ,Approved1Comment ,Approved2 ,Approved2Date ,Approved2Comment ,Status");
                            query2.AppendLine("  ,CurrentBalance ,NewBalance ,PermissionsDateHijri ,PYear ,Period,InsteadOfTimeSignCode,PartCode,MDT,WebLinkSerial) ");
                            query2.AppendLine("VALUES");
                            query2.AppendLine("          (@MySerial, @EmployeeCode, @Reason, @PermissionsDate, @TimeFrom, @TimeTo, @TotalMinutes, @TotalMinutesActual,");
                            query2.Append("    @AddDate,  @ChangeDate, @MainType, @ComeLateOrOutEarly, @TimePermissionCode, @Closed, @EquivalentDate,  ");
                            query2.Append("     @Approved1,  @Approved1Date, @Approved1Comment, @Approved2,  @Approved2Date, @Approved2Comment, @Status, @CurrentBalance, ");
                            query2.Append("    @NewBalance, @PermissionsDateHijri, @PYear, @Period,@InsteadOfTimeSignCode,@PartCode,@MDT,@WebLinkSerial )  ");
                            // Dapper binds each @name to the item property of the same name; row
                            // receives the affected-row count, normally 1.
                            row = con.Execute(query2.ToString(), item);
                        }
                    }
                    // If nothing was inserted and no payroll row existed before, Complete is
                    // skipped, so the scope rolls back. The loop then moves on without setting
                    // IsSynced, and the request is picked up again on the next run. If the row
                    // already existed (existingRows > 0), the scope completes and the request is marked
                    // synced.
                    if (row == 0 && existingRows == 0) continue;
                    // Only Complete commits; leaving the using block without it rolls the scope
                    // back.
                    tran.Complete();
                }
                // The synced flag is set on the branch database after the payroll transaction has
                // committed. If this update fails, the payroll row stays in place. On the next run
                // the existence check finds it (existingRows > 0), so only the flag is set and nothing is
                // inserted twice.
                DapperDataLayer.Execute(branchConnectionString, string.Format("update  WF_PermissionRequest set  IsSynced =1 where PermissionRequestId={0}", item.WebLinkSerial));
            }

        }

        /// <summary>
        /// Handles cancellation requests (MainType 1). Each one carries in CancelRequestNumber the
        /// id of the permission request it cancels, and that id is the WebLinkSerial of the payroll
        /// row to remove. These rows get no IsSynced update, so later runs select them again; the
        /// existence check then finds nothing and no delete runs.
        /// </summary>
        private void SyncCancelPermissionRequestWithPayRoll(string branchConnectionString, string payrollConnectionString, bool permissionNeedApprove, long permissionRequestId)
        {
            var requestQuery = new StringBuilder();
            requestQuery.AppendLine(" SELECT PermissionRequestId ,EmployeeId ,CancelRequestNumber ");
            requestQuery.AppendLine(" FROM dbo.WF_PermissionRequest  ");
            // Unlike the new-request query, there is no Closed or CancelRequestNumber filter here,
            // since CancelRequestNumber is the link this method needs.
            requestQuery.AppendLine("  where  DepartmentApproval=1  and IsSynced=0  and MainType=1 ");

            // A positive id limits the run to that one cancellation.
            if (permissionRequestId > 0)
            {
                requestQuery.AppendLine(string.Format(" and PermissionRequestId={0} ", permissionRequestId));
            }
            var syncPermissionRequests = DapperDataLayer.Query<PermissionRequestModel>(branchConnectionString, requestQuery.ToString(), null).ToList();

            // Returns early when there is nothing to cancel, before any payroll connection is
            // made.
            if (syncPermissionRequests.Count == 0) return;

            // No TransactionScope is used here: each delete commits on its own as it runs.
            foreach (var item in syncPermissionRequests)
            {
                using (var con = new SqlConnection(payrollConnectionString))
                {
                    //to check if need sync
                    if (con.Query<int>("SELECT  MySerial from dbo.TimePermissions where WebLinkSerial=@WebLinkSerial ", new { WebLinkSerial = item.CancelRequestNumber }).Count() > 0)
                    {
                        //to cancel  old request
                        con.Execute(" Delete  dbo.TimePermissions  where WebLinkSerial=@WebLinkSerial", new { WebLinkSerial = item.CancelRequestNumber });
                    }
                }
            }
        }


        /// <summary>
        /// Copies pending vacation requests into payroll Vacations. Pending means
        /// department-approved, not yet HR-approved, not cancelled and not yet synced. A positive
        /// unitNumber narrows the selection to that unit. Requests that need vacation time shown
        /// are held back until the previous payroll period has a Closing row.
        /// </summary>
        public void SyncVacationRequestWithPayRoll(string branchConnectionString, string payrollConnectionString, int mainType, long unitNumber)
        {
            var requestQuery = new StringBuilder();
            requestQuery.AppendLine(" SELECT VacationRequestId as WebLinkSerial, EmployeeId as EmployeeCode, VacationTypeId, FromDate, ToDate, DaysCount, ");
            requestQuery.AppendLine("isnull(Comment,'') Comment , AddBy, AddDate, DepartmentApproval as Approved1, HRApproval as Approved2, HRApprovalUserId, HRApprovalDate as Approved2Date, HRApprovalComment as Approved2Comment, ");
            requestQuery.AppendLine(" MainType, Status, CalcelLink, CancelRequestNumber, CurrentBalance, NewBalance, FromDateHijri, ToDateHijri, AddDateHijri, ");
            requestQuery.AppendLine(" HRApprovalDateHijri as Approved2DateHijri, ReplacementEmployeeCode, RequesStatus, TrackCode, StepNumber, SalaryAdvanceRequired, AirTicketRequired,  ");
            requestQuery.AppendLine(" Canceled,UnitNumber,ShowVacationTime,MissionPlaceCode,PYear,Period,EffectDaysCount as DaysCount,SecurityUser.UserName as AddByUserName");

            requestQuery.AppendLine(" FROM dbo.WF_VacationRequest inner join SecurityUser on SecurityUser.SecurityUserCode=WF_VacationRequest.AddBy  ");
            // The join to SecurityUser supplies AddByUserName; a request whose AddBy has no
            // SecurityUser row drops out of the selection.
            requestQuery.AppendLine("   where  DepartmentApproval=1 and IsSynced=0  and (HRApproval=0 or HRApproval is null)  and(Canceled=0 or Canceled is null) ");
            // Formatted as a long, so only a number reaches the SQL text.
            if (unitNumber > 0)
            {
                requestQuery.AppendLine(string.Format(" and UnitNumber={0} ", unitNumber));
            }

            var vacationRequests = DapperDataLayer.Query<VacationRequestModel>(branchConnectionString, requestQuery.ToString(), null).ToList();

            // Nothing pending means no payroll work and no flag updates.
            if (vacationRequests.Count == 0) return;

            foreach (var item in vacationRequests)
            {
                // Cancellation rows get the fixed comment "Cancel Request". Other rows keep their
                // comment with apostrophes turned into backticks; isnull in the SELECT keeps
                // Comment non-null.
                item.Comment=item.MainType == (int)ApproveRequestType.CancelRequest ? "Cancel Request" : item.Comment.Replace("'", "`");
                // The scope covers the closing check, the duplicate check, the serial read and the
                // insert for this one request.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (SqlConnection conn = new SqlConnection(payrollConnectionString))
                    {
                        // Casting the nullable flag requires a value; a null ShowVacationTime
                        // throws here.
                        if ((bool)item.ShowVacationTime)
                        {
                            // The previous period: for period 1 it is period 12 of the year before.
                            var lastYear = item.Period == 1 ? item.PYear - 1 : item.PYear;
                            // For example, period 5 of year Y checks period 4 of Y, while period 1
                            // of Y checks period 12 of Y-1.
                            var lastPeriod = (byte?)(item.Period == 1 ? 12 : item.Period - 1);
                            // Any row for that year and period counts as closed; the contents of
                            // the row are not read.
                            var closeValid = conn.Query<bool>("select * from  Closing  where PYear = @year and Period=@Period", new { year = lastYear, Period = lastPeriod }).Any();
                            // Until the previous period is closed, the request is left for a later run.
                            if (!closeValid) continue;
                        }
                        // As for permissions, WebLinkSerial (the workflow request id) keeps a rerun from inserting twice.
                        if (conn.Query<int>("SELECT  Serial from dbo.Vacations where WebLinkSerial=@WebLinkSerial ", new { item.WebLinkSerial }).Count() == 0)
                        {
                            // Same max-plus-one numbering as for permissions; an empty Vacations
                            // table yields 1.
                            item.Serial = conn.Query<int>("SELECT  isnull(Max(Serial),0) from dbo.Vacations ").FirstOrDefault() + 1;
                            item.MDT = DateTime.Now;
                            var query2 = new StringBuilder();
                            query2.AppendLine(" INSERT INTO dbo.Vacations (Serial, WebLinkSerial, EmployeeCode, VacationTypeId, FromDate, ToDate, FromDateHijri, ToDateHijri, DaysCount, Comment, ");
                            query2.AppendLine("  MainType, Status, Approved1, Approved2, Approved2Date, Approved2Comment, CurrentBalance, NewBalance, PYear, Period, AddByUserName, MDT) ");
                            query2.AppendLine(" VALUES (@Serial, @WebLinkSerial, @EmployeeCode, @VacationTypeId, @FromDate, @ToDate, @FromDateHijri, @ToDateHijri, @DaysCount, @Comment, ");
                            query2.AppendLine("  @MainType, @Status, @Approved1, @Approved2, @Approved2Date, @Approved2Comment, @CurrentBalance, @NewBalance, @PYear, @Period, @AddByUserName, @MDT) ");
                            // Dapper binds the named parameters from the VacationRequestModel
                            // properties, including the Serial and MDT just set.
                            conn.Execute(query2.ToString(), item);
                        }
                    }
                    // Commits even when the vacation already existed, so a request inserted on an
                    // earlier run whose flag update failed is now marked synced without a second
                    // insert.
                    scope.Complete();
                }
                // Runs against the branch database after the payroll commit; the id is passed as a
                // parameter.
                DapperDataLayer.Execute(branchConnectionString, "update  WF_VacationRequest set  IsSynced =1 where VacationRequestId=@WebLinkSerial", new { item.WebLinkSerial });
            }
        }

        /// <summary>
        /// The repository takes ownership of the context: Dispose releases it.
        /// </summary>
        public SyncWithPayRollRepo(WorkflowContext context)
        {
            _context = context;
        }


        /// <summary>
        /// Public half of the dispose pattern. SuppressFinalize is called because all cleanup is
        /// done here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">true: safe to free managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Called with false there is nothing to release, since the only resource is a managed
            // context.
            if (disposing == false) return;

            // Because the field is set to null after the first release, repeated Dispose calls do
            // nothing.
            if (_context == null) return;
            _context.Dispose();
            _context = null;
        }

        #region Budget
        /// <summary>
        /// Routes one master request type to its handler; unknown requestType values do nothing.
        /// Any exception from a handler is caught and discarded, so the caller gets no signal.
        /// Payroll changes already committed stay in place, and rows not yet flagged are selected
        /// again on a later run.
        /// </summary>
        public void SyncRequestWithPayRoll(int requestType, string connectionString, string payrollConnectionString, int mainType, long requestId = 0)
        {
            try
            {
                switch (requestType)

                {
                    case (int)LUPRequestTypes.Budgeting:
                        // Budget work needs an explicit request id; with requestId 0, or a
                        // mainType that is neither request nor cancel, nothing happens.
                        if (mainType == (int)ApproveRequestType.Request && requestId > 0)
                        {
                            SaveBudgetRequest(requestId, connectionString, payrollConnectionString);
                        }
                        else if (mainType == (int)ApproveRequestType.CancelRequest && requestId > 0)
                        {
                            CancelBudgetRequest(requestId, connectionString, payrollConnectionString);
                        }
                        break;

                    case (int)LUPRequestTypes.BackToWork:

                        // The handlers below check mainType themselves and return for anything but
                        // a new request.
                        SaveBackToWorkRequest(connectionString, payrollConnectionString, mainType, requestId);

                        break;
                    case (int)LUPRequestTypes.SocialCare:

                        SaveSocialCareRequest(connectionString, payrollConnectionString, mainType, requestId);

                        break;
                    case (int)LUPRequestTypes.Assignment:

                        SaveAssignmentRequest(connectionString, payrollConnectionString, mainType, requestId);

                        break;
                    case (int)LUPRequestTypes.Transfer:

                        SaveTransferRequest(connectionString, payrollConnectionString, mainType, requestId);

                        break;
                    case (int)LUPRequestTypes.RenewContract:

                        SaveRenewContractRequest(connectionString, payrollConnectionString, mainType, requestId);

                        break;
                    case (int)LUPRequestTypes.Permission:
                        // Passes true, so permission rows keep the HR approval values they have in
                        // the branch database.
                        SyncPermissionRequestWithPayRoll(connectionString, payrollConnectionString, mainType, true, requestId);
                        break;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Renews employee contracts in payroll. It first records the old contract in
        /// ContractsRenewal, then overwrites the contract fields on Employees, all in one scope per
        /// request. Only new requests (mainType Request) are handled.
        /// </summary>
        private void SaveRenewContractRequest(string connectionString, string payrollConnectionString, int mainType, long requestId)
        {

            if (mainType != (int)ApproveRequestType.Request)
            {
                return;
            }

            // Convert.ToBoolean turns a missing setting (null) into false and accepts "True" or
            // "False" in any case; any other text throws FormatException.
            var transferValidation = Convert.ToBoolean(DapperDataLayer.Query<string>(connectionString, "Select ConfigValue from ConfigParameter  where ConfigKey ='WF_TransferContractAfterDocumented'", null).FirstOrDefault());


            var query = new StringBuilder();
            query.AppendLine(" SELECT WF_RenewContractRequests.MasterRequestCode,EmployeeCode,ContractCode, ");
            query.AppendLine(" ContractFromDate,ContractToDate ");
            query.AppendLine(" FROM dbo.WF_MasterRequests  ");
            query.AppendLine("  inner join WF_RenewContractRequests on WF_RenewContractRequests.MasterRequestCode=WF_MasterRequests.MasterRequestCode  ");
            // Same pending filter as the other master-request types, restricted below to
            // RenewContract requests.
            query.AppendLine("  where  DepartmentApproval=1  and MainType=0 and WF_MasterRequests.IsSynced=0 and  (Canceled is null or Canceled=0)");
            query.AppendLine(string.Format("  and CancelRequestNumber is null and WF_MasterRequests.RequestTypeCode={0} ", (int)LUPRequestTypes.RenewContract));
            if (requestId > 0)
            {
                query.AppendLine(string.Format(" and WF_MasterRequests.MasterRequestCode={0} ", requestId));
            }
            // When the setting is on, only documented renewals are synced, and the history row
            // records DocumentationDone as true.
            if (transferValidation)
            {
                query.AppendLine(" and WF_RenewContractRequests.IsDocumented=1");
            }
            var renewContractRequests = DapperDataLayer.Query<RenewContractRequestModel>(connectionString, query.ToString(), null).ToList();

            if (renewContractRequests.Count == 0) return;

            // Each renewal is committed or rolled back on its own.
            foreach (var item in renewContractRequests)
            {
                int row = 0;
                using (var tran = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (var con = new SqlConnection(payrollConnectionString))
                    {
                        // Hijri dates are computed only for dates that are present; otherwise the
                        // hijri properties keep whatever the model already holds.
                        if (item.ContractFromDate.HasValue)
                            item.ContractFromDateHijri = DateUtilities.ConvertDateToHijri(item.ContractFromDate.GetValueOrDefault());
                        if (item.ContractToDate.HasValue)
                            item.ContractToDateHijri = DateUtilities.ConvertDateToHijri(item.ContractToDate.GetValueOrDefault());
                        item.MDT = DateTime.Now;

                        // The current contract must be read before the Employees update further
                        // down overwrites it; the aliases map the old dates onto the *Old
                        // properties used as insert parameters.
                        var oldEmployee = con.Query<ContractDataModel>("SELECT EmployeeCode,ContractCode,ContractDate ContractFromDateOld,ContractExpireDate ContractToDateOld FROM dbo.Employees  where  EmployeeCode=@EmployeeCode  ", new { EmployeeCode = item.EmployeeCode }).FirstOrDefault();
                        // Next ContractsRenewal serial is the maximum plus one, or 1 when the
                        // table is empty.
                        oldEmployee.Serial = con.Query<int>("SELECT  isnull(Max(Serial),0) from dbo.ContractsRenewal ").FirstOrDefault() + 1;
                        oldEmployee.ContractCodeNew = item.ContractCode;
                        oldEmployee.ContractDateNew = item.ContractFromDate;
                        oldEmployee.ContractExpireDateNew = item.ContractToDate;
                        // Stores the configuration flag as read, so the history row shows whether
                        // documentation was required at sync time.
                        oldEmployee.DocumentationDone = transferValidation;
                        var query2 = new StringBuilder();
                        query2.AppendLine("INSERT INTO dbo.ContractsRenewal");
                        query2.AppendLine("    (Serial, EmployeeCode, ContractCodeOld, ContractDateOld, ContractExpireDateOld,");
                        query2.AppendLine("     ContractCodeNew, ContractDateNew, ContractExpireDateNew,MDT,DocumentationDone)");
                        query2.AppendLine("VALUES");
                        query2.AppendLine("    (@Serial, @EmployeeCode, @ContractCode, @ContractFromDateOld, @ContractToDateOld,");
                        query2.Append("     @ContractCodeNew, @ContractDateNew, @ContractExpireDateNew,@MDT,@DocumentationDone)");
                        // row holds the history insert count; it alone decides whether the scope
                        // commits.
                        row = con.Execute(query2.ToString(), oldEmployee);




                        var query3 = new StringBuilder();
                        query3.AppendLine("UPDATE dbo.Employees");
                        query3.AppendLine("SET ContractCode = @ContractCode,");
                        query3.AppendLine("    ContractDate = @ContractDate,");
                        query3.AppendLine("    ContractExpireDate = @ContractExpireDate,");
                        query3.AppendLine("    ContractDateHijri = @ContractDateHijri,");
                        query3.AppendLine("    ContractExpireDateHijri = @ContractExpireDateHijri,");
                        query3.AppendLine("    MDT = @MDT");
                        query3.AppendLine("WHERE EmployeeCode = @EmployeeCode");
                        // Writes the new contract code, dates and hijri dates. It runs in the same
                        // scope, so a skipped Complete undoes it as well.
                        con.Execute(query3.ToString(), new { EmployeeCode = item.EmployeeCode, ContractCode = item.ContractCode, ContractDate = item.ContractFromDate, ContractExpireDate = item.ContractToDate, ContractDateHijri = item.ContractFromDateHijri, ContractExpireDateHijri = item.ContractToDateHijri, MDT = item.MDT });
                    }
                    // With no history row inserted, the scope rolls back both writes and the
                    // request stays unsynced.
                    if (row == 0) continue;
                    tran.Complete();
                }
                // Runs after the payroll commit, so a failure here leaves the renewal applied but
                // the request due again next run.
                UpdateMasterRequestIsSync(connectionString, item.MasterRequestCode);
            }

        }
        /// <summary>
        /// Applies an approved transfer: it inserts a Promotions row and moves the employee to the
        /// new organisational codes in Employees, both in one scope.
        /// </summary>
        private void SaveTransferRequest(string connectionString, string payrollConnectionString, int mainType, long requestId)
        {
            if (mainType != (int)ApproveRequestType.Request)
            {
                return;
            }
            // Selects old and new codes side by side so both the promotion history and the
            // Employees update can come from one model.
            var query = new StringBuilder();
            query.AppendLine(" SELECT WF_TransferRequest.MasterRequestCode , ");
            query.AppendLine(" EmployeeCode,RequestDate ,RequestDateHijri ,");
            query.AppendLine(" NewPositionCode ,NewSectionCode ,NewDivisionCode , ");
            query.AppendLine(" NewDepartmentCode ,NewCostCenter ,NewLevelCode ,  ");
            query.AppendLine(" NewGeneralTypeCode ,OldPositionCode ,OldSectionCode  , ");
            query.AppendLine(" OldDivisionCode ,OldDepartmentCode  ,WF_TransferRequest.CostCenter, ");
            query.AppendLine(" OldLevelCode ,OldGeneralTypeCode ,NewLocationCode,OldLocationCode , ");
            query.AppendLine("  TransferType  ");
            query.AppendLine(" FROM dbo.WF_MasterRequests  ");
            query.AppendLine("  inner join WF_TransferRequest on WF_TransferRequest.MasterRequestCode=WF_MasterRequests.MasterRequestCode ");
            // Pending means department-approved, a new request, not synced, not cancelled and with
            // no cancel link.
            query.AppendLine("  where  DepartmentApproval=1  and MainType=0  and WF_MasterRequests.IsSynced=0 and  (Canceled is null or Canceled=0)");
            query.AppendLine(string.Format("  and CancelRequestNumber is null and WF_MasterRequests.RequestTypeCode={0} ", (int)LUPRequestTypes.Transfer));
            if (requestId > 0)
            {
                query.AppendLine(string.Format(" and WF_MasterRequests.MasterRequestCode={0} ", requestId));
            }
            var transferRequests = DapperDataLayer.Query<TransferRequestModel>(connectionString, query.ToString(), null).ToList();

            if (transferRequests.Count == 0) return;

            foreach (var item in transferRequests)
            {
                // Stays 0 when a promotion already exists for that employee and date. In that case
                // nothing is written, Complete is skipped and the request is not flagged, so later
                // runs select it again.
                int row = 0;
                using (var tran = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (var con = new SqlConnection(payrollConnectionString))
                    {
                        // The duplicate key is the employee plus a promotion date equal to the
                        // request date.
                        if (con.Query<int>(" SELECT  EmployeeCode from dbo.Promotions where [EmployeeCode]=@EmployeeCode and PromotionDate=@PromotionDate ", new { EmployeeCode = item.EmployeeCode, PromotionDate = item.RequestDate }).Count() == 0)
                        {
                            // Next Promotions serial, maximum plus one.
                            var serial = con.Query<int>("SELECT  isnull(max(Serial),0) from dbo.Promotions ").FirstOrDefault() + 1;
                            var query2 = new StringBuilder();
                            query2.AppendLine("  INSERT INTO dbo.Promotions  (Serial,EmployeeCode,PromotionDate,OldSection,OldPosition,NewSection,NewPosition,");
                            query2.AppendLine("  Closed,PromotionDateHijri,MDT,OldCostCenter,OldGeneralTypeCode,NewCostCenter,NewGeneralTypeCode,");
                            query2.AppendLine("  NewLocation,OldLocation,NewLevel,OldLevel,PromotionReasonCode )  ");
                            // The serial is formatted into the SQL as an int; everything else is
                            // bound by Dapper. TransferType fills PromotionReasonCode, CostCenter
                            // fills OldCostCenter, and Closed is always 0.
                            query2.AppendLine(string.Format(" VALUES({0},@EmployeeCode,@RequestDate,@OldSectionCode,@OldPositionCode,@NewSectionCode,@NewPositionCode", serial));
                            query2.AppendLine(" , 0,@RequestDateHijri,GETDATE(),@CostCenter,@OldGeneralTypeCode,@NewCostCenter,@NewGeneralTypeCode ,        ");
                            query2.AppendLine(" @NewLocationCode,@OldLocationCode,@NewLevelCode,@OldLevelCode,@TransferType )");
                            row = con.Execute(query2.ToString(), item);


                            var query3 = new StringBuilder();
                            query3.AppendLine("  Update Employees set   DivisionCode=@NewDivisionCode,DepartmentCode=@NewDepartmentCode,SectionCode=@NewSectionCode, ");
                            query3.AppendLine("  PositionCode=@NewPositionCode,MDT=GETDATE(),CostCenter=@NewCostCenter,GeneralTypeCode=@NewGeneralTypeCode,");
                            query3.AppendLine("  LocationCode=@NewLocationCode,LevelCode=@NewLevelCode where EmployeeCode=@EmployeeCode");
                            // Moves the employee to the new division, department, section,
                            // position, cost centre, general type, location and level; it commits
                            // only with the promotion insert.
                            con.Execute(query3.ToString(), item);

                        }
                    }
                    if (row == 0) continue;
                    tran.Complete();
                }
                // Flagged only after a committed insert.
                UpdateMasterRequestIsSync(connectionString, item.MasterRequestCode);
            }
        }
        /// <summary>
        /// Inserts an approved assignment as a payroll sub-contract row, unless one already exists
        /// for the same employee and start and end dates.
        /// </summary>
        private void SaveAssignmentRequest(string connectionString, string payrollConnectionString, int mainType, long requestId)
        {
            if (mainType != (int)ApproveRequestType.Request)
            {
                return;
            }
            var query = new StringBuilder();
            query.AppendLine(" SELECT WF_AssignmentRequests.MasterRequestCode,EmployeeCode,WF_AssignmentRequests.Notes,ContractStartDate ");
            query.AppendLine(" ,ContractEndDate,SubContractCode,CurrencyCode,SalaryPayWayCode,BandCode,Amount,SectionCode,CostCenter ");
            query.AppendLine(" ,ProjectCode,PositionCode ");
            query.AppendLine(" FROM dbo.WF_MasterRequests  ");
            query.AppendLine("  inner join WF_AssignmentRequests on WF_AssignmentRequests.MasterRequestCode=WF_MasterRequests.MasterRequestCode ");
            query.AppendLine("  where  DepartmentApproval=1  and MainType=0 and WF_MasterRequests.IsSynced=0 and  (Canceled is null or Canceled=0)");
            // Restricted to Assignment master requests with no cancel link.
            query.AppendLine(string.Format("  and CancelRequestNumber is null and WF_MasterRequests.RequestTypeCode={0} ", (int)LUPRequestTypes.Assignment));
            if (requestId > 0)
            {
                query.AppendLine(string.Format(" and WF_MasterRequests.MasterRequestCode={0} ", requestId));
            }
            var assignmentRequests = DapperDataLayer.Query<AssignmentRequestModel>(connectionString, query.ToString(), null).ToList();

            if (assignmentRequests.Count == 0) return;

            foreach (var item in assignmentRequests)
            {
                int row = 0;
                using (var tran = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (var con = new SqlConnection(payrollConnectionString))
                    {
                        // The dates are compared exactly, so the same employee with different
                        // contract dates counts as a new sub-contract.
                        if (con.Query<int>(" SELECT  Serial from dbo.EmployeesSubContracts where [EmployeeCode]=@EmployeeCode and SubContractDate=@ContractStartDate and SubContractExpireDate =@ContractEndDate ", new { EmployeeCode = item.EmployeeCode, ContractStartDate = item.ContractStartDate, ContractEndDate = item.ContractEndDate }).Count() == 0)
                        {
                            // Next EmployeesSubContracts serial, maximum plus one.
                            var serial = con.Query<int>("SELECT  isnull(max(Serial),0) from dbo.EmployeesSubContracts ").FirstOrDefault() + 1;
                            var query2 = new StringBuilder();
                            query2.AppendLine(" INSERT INTO dbo.EmployeesSubContracts  (Serial,EmployeeCode ,SubContractCode,SubContractDate,SubContractExpireDate ");
                            query2.AppendLine("  ,AssignmentTitle,RecordAddBy,RecordAddDate,MDT,BandCode,CurrencyCode,SalaryPayWayCode");
                            query2.AppendLine(" ,Amount,SectionCode,CostCenter,Closed,SubContractPositionCode )  ");
                            query2.AppendLine(string.Format(" VALUES({0},@EmployeeCode,@SubContractCode,@ContractStartDate,@ContractEndDate", serial));
                            // Notes becomes AssignmentTitle and RecordAddBy is the fixed text 'WEB
                            // Request'. CreationDate and MDT are bound from same-named model
                            // properties that the SELECT above does not fill.
                            query2.AppendLine(" ,@Notes,'WEB Request',@CreationDate,@MDT,@BandCode,@CurrencyCode,@SalaryPayWayCode");
                            query2.AppendLine("  ,@Amount,@SectionCode,@CostCenter,0,@PositionCode) ");
                            row = con.Execute(query2.ToString(), item);
                        }
                    }
                    // An existing sub-contract leaves row at 0, so the request is neither
                    // committed nor flagged and is selected again next run.
                    if (row == 0) continue;
                    tran.Complete();
                }
                UpdateMasterRequestIsSync(connectionString, item.MasterRequestCode);
            }

        }
        /// <summary>
        /// Turns approved social care requests into payroll loan requests. The employee's share of
        /// the cost becomes the loan amount, repaid over the requested number of installments.
        /// </summary>
        private void SaveSocialCareRequest(string connectionString, string payrollConnectionString, int mainType, long requestId)
        {
            if (mainType != (int)ApproveRequestType.Request)
            {
                return;
            }

            var query = new StringBuilder();
            query.AppendLine(" SELECT WF_SocialCareRequest.MasterRequestCode,WF_MasterRequests.EmployeeCode,LoanInstallments as  NumberOfInstallments");
            // The loan amount is the employee's percentage share of the cost: a cost of 1500 at 40
            // percent gives 600.
            query.AppendLine(" ,(Cost*EmployeePercentage/100) LoanAmount,RequestDate,RequestDateHijri,WF_MasterRequests.CreationDate");
            query.AppendLine(" , TrackCode,Notes RequestReason,BandCode LoanBandCode,CalculateNumber,WF_SocialCareRequest.[SocialCareTypeCode],Employees.LevelCode");

            query.AppendLine(" FROM dbo.WF_MasterRequests inner join WF_SocialCareRequest  ");
            query.AppendLine(" on WF_SocialCareRequest.MasterRequestCode=WF_MasterRequests.MasterRequestCode");
            query.AppendLine(" inner join WF_SocialCareTypes on WF_SocialCareTypes.SocialCareTypeCode=WF_SocialCareRequest.SocialCareTypeCode");
            query.AppendLine(" inner join Employees on WF_MasterRequests.EmployeeCode=Employees.EmployeeCode  ");

            // Joins Employees for LevelCode and WF_SocialCareTypes, so a request whose employee or
            // care type row is missing is not selected.
            query.AppendLine("  where  DepartmentApproval=1  and MainType=0 and WF_MasterRequests.IsSynced=0 and  (Canceled is null or Canceled=0)");
            query.AppendLine(string.Format("  and CancelRequestNumber is null and WF_MasterRequests.RequestTypeCode={0} ", (int)LUPRequestTypes.SocialCare));
            if (requestId > 0)
            {
                query.AppendLine(string.Format(" and WF_MasterRequests.MasterRequestCode={0} ", requestId));
            }
            var socialCareRequests = DapperDataLayer.Query<SocialCareRequestModel>(connectionString, query.ToString(), null).ToList();

            if (socialCareRequests.Count == 0) return;

            // RequestStatusCode is fixed at 2 for every request. WebLinkSerial keeps the master
            // request code, which is later used to flag the branch row.
            var loanRequests = socialCareRequests.Select(s => new LoanRequestModel
            {
                EmployeeCode = s.EmployeeCode,
                RequestDate = s.RequestDate,
                TrackCode = s.TrackCode,
                RequestStatusCode = 2,
                RequestDateHijri = s.RequestDateHijri,
                LoanAmount = s.LoanAmount,
                NumberOfInstallments = s.NumberOfInstallments,
                RecordChangeDate = s.CreationDate,
                RecordAddDate = s.RequestDate,
                RequestReason = s.RequestReason,
                WebLinkSerial = s.MasterRequestCode,
                BandCode = s.LoanBandCode,
                CalculateNumber = s.CalculateNumber,
                SocialCareTypeCode = s.SocialCareTypeCode,
                LevelCode = (int)s.LevelCode
            }).ToList();
            foreach (var item in loanRequests)
            {

                int row = 0;
                // One scope per loan request, so each one commits or rolls back on its own.
                using (var tran = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (var con = new SqlConnection(payrollConnectionString))
                    {
                        // The duplicate key is the employee, the request date and installment type
                        // 2. A second request by the same employee on the same date is skipped and
                        // stays unsynced.
                        if (con.Query<int>("SELECT  Serial from dbo.LoansRequests where EmployeeCode=@EmployeeCode and RequestDate=@RequestDate and InstallmentTypeCode=2", new { EmployeeCode = item.EmployeeCode, RequestDate = item.RequestDate }).Count() == 0)
                        {
                            // Rounds to three decimals before insert, e.g. 123.45678 becomes
                            // 123.457; a missing amount becomes 0.
                            item.LoanAmount = Math.Round(item.LoanAmount.GetValueOrDefault(), 3);
                            // Next LoansRequests serial, maximum plus one.
                            item.Serial = con.Query<int>("SELECT  isnull(Max(Serial),0) from dbo.LoansRequests ").FirstOrDefault() + 1;
                            var query2 = new StringBuilder();
                            query2.AppendLine(" INSERT INTO dbo.LoansRequests  (Serial,EmployeeCode,RequestDate,RequestDateHijri,RequestReason ");
                            query2.AppendLine(" ,LoanAmount,NumberOfInstallments,RequestStatusCode,StepNumber,TrackCode,RecordAddBy,RecordAddDate,RecordLastChangeBy");
                            query2.AppendLine(" ,RecordChangeDate,InstallmentLinkSerial,WebLinkSerial,MDT,BandCode,CalculateNumber,InstallmentTypeCode)  ");
                            query2.AppendLine(" VALUES(@Serial,@EmployeeCode,@RequestDate,@RequestDateHijri,@RequestReason,@LoanAmount,");
                            query2.AppendLine(" @NumberOfInstallments,@RequestStatusCode,@StepNumber,@TrackCode,@RecordAddBy,@RecordAddDate,");
                            // InstallmentLinkSerial 0 and InstallmentTypeCode 2 are fixed, and the
                            // 2 matches the duplicate check above. StepNumber, RecordAddBy and
                            // RecordLastChangeBy come from model properties the mapping above does
                            // not set.
                            query2.AppendLine("  @RecordLastChangeBy,@RecordChangeDate,0,@WebLinkSerial,GETDATE(),@BandCode,@CalculateNumber,2) ");
                            row = con.Execute(query2.ToString(), item);

                        }
                    }
                    // No insert means rollback and no synced flag.
                    if (row == 0) continue;
                    tran.Complete();
                }
                // A null WebLinkSerial would flag master request 0 instead.
                UpdateMasterRequestIsSync(connectionString, item.WebLinkSerial.GetValueOrDefault());
            }

        }

        /// <summary>
        /// Shared by the four master-request handlers. It writes only to the branch database and is
        /// never part of the payroll scope.
        /// </summary>
        private static void UpdateMasterRequestIsSync(string connectionString, int masterRequestCode)
        {
            DapperDataLayer.Execute(connectionString, string.Format("update  WF_MasterRequests set  IsSynced =1 where   MasterRequestCode={0}", masterRequestCode));
        }

        /// <summary>
        /// Reinstates an employee in payroll. The scope covers three writes: status fields on
        /// Employees, the restart date and cleared temporary resignation on EmployeesExtend, and a
        /// ChangeHRStatus history row. There is no existence check, so each run inserts a new
        /// history row for every request still unsynced.
        /// </summary>
        private void SaveBackToWorkRequest(string connectionString, string payrollConnectionString, int mainType, long requestId)
        {
            if (mainType != (int)ApproveRequestType.Request)
            {
                return;
            }
            var query = new StringBuilder();
            query.AppendLine(" SELECT WF_BackToWorkRequest.MasterRequestCode,EmployeeCode,BackToWorkDate ");
            query.AppendLine(" ,BackToWorkDateHijri,Notes,CreationDate");

            query.AppendLine(" FROM dbo.WF_MasterRequests inner join WF_BackToWorkRequest  ");
            query.AppendLine(" on WF_BackToWorkRequest.MasterRequestCode=WF_MasterRequests.MasterRequestCode");


            query.AppendLine("  where  DepartmentApproval=1  and MainType=0 and WF_MasterRequests.IsSynced=0 and  (Canceled is null or Canceled=0)");
            query.AppendLine(string.Format("  and CancelRequestNumber is null and WF_MasterRequests.RequestTypeCode={0} ", (int)LUPRequestTypes.BackToWork));
            if (requestId > 0)
            {
                query.AppendLine(string.Format(" and WF_MasterRequests.MasterRequestCode={0} ", requestId));
            }
            var backToWorkRequests = DapperDataLayer.Query<BackToWorkRequestModel>(connectionString, query.ToString(), null).ToList();

            if (backToWorkRequests.Count == 0) return;


            foreach (var item in backToWorkRequests)
            {
                int row = 0;
                using (var tran = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (var con = new SqlConnection(payrollConnectionString))
                    {
                        var query3 = new StringBuilder();
                        // Writes fixed status, resignation code and resignation date values; this
                        // update runs before the history insert.
                        query3.AppendLine("update  Employees set  HRStatusCode =1,ResignationCode=0,ResignationDate='2112-12-12' ");
                        query3.AppendLine("where   EmployeeCode=@EmployeeCode");
                        con.Execute(query3.ToString(), new { EmployeeCode = item.EmployeeCode });

                        var query4 = new StringBuilder();
                        query4.AppendLine(" update  EmployeesExtend set  LastStartDate=@BackToWorkDate,TempResignationDateUse = 0, ");
                        query4.AppendLine(" TempResignationDate = NULL,TempResignationDateHijri = NULL");
                        query4.AppendLine(" where   EmployeeExtendCode=@EmployeeCode");
                        // An employee with no EmployeesExtend row affects zero rows here, and that
                        // does not stop the commit.
                        con.Execute(query4.ToString(), new { BackToWorkDate = item.BackToWorkDate, EmployeeCode = item.EmployeeCode });

                        var query5 = new StringBuilder();
                        query5.AppendLine(" insert into   ChangeHRStatus (EmployeeCode ,NewStatus,EffectDate,EffectDateHijri,MyComment");
                        query5.AppendLine(" ,RecordAddBy,RecordAddDate,ResignationRequestNumber,MDT,OldStatus ) ");
                        query5.AppendLine(" values (@EmployeeCode,1,@BackToWorkDate,@BackToWorkDateHijri,@Notes,'WEB Request',@CreationDate");
                        query5.AppendLine(" ,@MasterRequestCode,GETDATE(),2  )");
                        // Only this insert's count decides the commit. MasterRequestCode is stored
                        // as ResignationRequestNumber, with fixed new and old status values.
                        row = con.Execute(query5.ToString(), item);
                    }
                    if (row == 0) continue;
                    tran.Complete();
                }
                // MasterRequestCode is narrowed to int for the shared flag method.
                UpdateMasterRequestIsSync(connectionString, (int)item.MasterRequestCode);
            }
        }


        /// <summary>
        /// Applies a manpower budget request: one BudgetAll row per detail position under the
        /// master's year, period and section. Existing rows are first copied to BudgetHistory and
        /// then overwritten. There is no TransactionScope and no synced flag, so each statement
        /// commits on its own.
        /// </summary>
        private void SaveBudgetRequest(long requestId, string connectionString, string payrollConnectionString)
        {
            // The request id is formatted into the SQL as a long.
            var master = DapperDataLayer.Query<WF_ManpowerBudgetRequest>(connectionString, string.Format("Select * from [WF_ManpowerBudgetRequest]  where [MasterRequestCode] ={0} ", requestId), null).FirstOrDefault();
            var details = DapperDataLayer.Query<WF_ManpowerBudgetRequestDetails>(connectionString, string.Format("Select * from [WF_ManpowerBudgetRequestDetails]  where [MasterRequestCode] ={0} ", requestId), null).ToList();

            // Each detail line is one position's budget and gets its own connection.
            foreach (var row in details)
            {
                using (var con = new SqlConnection(payrollConnectionString))
                {
                    // This key is shared by the existence check and the history copy; the writes
                    // add the Budget value to it.
                    var budgetKey = new { master.PYear, master.Period, master.SectionCode, row.PositionCode };

                    // Zero matching rows means the position has no budget yet for that year,
                    // period and section.
                    if (con.Query<int>("Select count(*) from [BudgetAll]  where [PYear] =@PYear and [Period]=@Period and [SectionCode]=@SectionCode and [PositionCode]=@PositionCode", budgetKey).FirstOrDefault() == 0)
                    {

                        StringBuilder query = new StringBuilder();

                        query.AppendLine("INSERT INTO [dbo].[BudgetAll]  ([PYear] ,[Period] ,[SectionCode],[PositionCode],[Budget],[MDT])");
                        query.AppendLine(" VALUES (@PYear,@Period,@SectionCode,@PositionCode,@Budget ,GETDATE())");

                        con.Execute(query.ToString(), new { master.PYear, master.Period, master.SectionCode, row.PositionCode, row.Budget });
                    }
                    else
                    {
                        // History has to be copied before the update: in the reverse order the
                        // history would hold the new value, and a later cancel could not restore
                        // the old one.
                        StringBuilder query = new StringBuilder();
                        query.AppendLine("INSERT INTO [dbo].[BudgetHistory]  ([PYear] ,[Period] ,[SectionCode],[PositionCode],[Budget],[MDT])");
                        query.AppendLine(" SELECT [PYear] ,[Period] ,[SectionCode],[PositionCode],[Budget],GETDATE() FROM BudgetAll");
                        query.AppendLine(" where BudgetAll.[PYear] =@PYear and BudgetAll.[Period]=@Period and BudgetAll.[SectionCode]=@SectionCode and BudgetAll.[PositionCode]=@PositionCode ");

                        con.Execute(query.ToString(), budgetKey);

                        StringBuilder query2 = new StringBuilder();
                        query2.AppendLine("UPDATE [dbo].[BudgetAll] SET ");
                        query2.AppendLine(" [Budget]=@Budget");
                        query2.AppendLine(" ,[MDT]= GETDATE()");
                        query2.AppendLine(" where [PYear] =@PYear and [Period]=@Period and [SectionCode]=@SectionCode and [PositionCode]=@PositionCode ");

                        // Overwrites the budget with the requested value and stamps MDT with the
                        // server time.
                        con.Execute(query2.ToString(), new { master.PYear, master.Period, master.SectionCode, row.PositionCode, row.Budget });
                    }
                }
            }


        }

        /// <summary>
        /// Undoes a budget request through its cancellation. The cancel master row's
        /// CancelRequestNumber names the original budget request, whose master and details are read
        /// again. Each position is then deleted or restored to its latest history value.
        /// </summary>
        private void CancelBudgetRequest(long requestId, string connectionString, string payrollConnectionString)
        {
            var cancelMaster = DapperDataLayer.Query<WfMasterRequest>(connectionString, string.Format("Select * from [WF_MasterRequests]  where [MasterRequestCode] ={0} ", requestId), null).FirstOrDefault();
            // Master and details come from the original request, not from the cancellation itself.
            var master = DapperDataLayer.Query<WF_ManpowerBudgetRequest>(connectionString, string.Format("Select * from [WF_ManpowerBudgetRequest]  where [MasterRequestCode] ={0} ", cancelMaster.CancelRequestNumber), null).FirstOrDefault();
            var details = DapperDataLayer.Query<WF_ManpowerBudgetRequestDetails>(connectionString, string.Format("Select * from [WF_ManpowerBudgetRequestDetails]  where [MasterRequestCode] ={0} ", cancelMaster.CancelRequestNumber), null).ToList();

            foreach (var row in details)
            {
                using (var con = new SqlConnection(payrollConnectionString))
                {
                    var budgetKey = new { master.PYear, master.Period, master.SectionCode, row.PositionCode };

                    // No history means the original request created the row rather than
                    // overwriting one, so deleting it restores the earlier state.
                    if (con.Query<int>("Select count(*) from [BudgetHistory]  where [PYear] =@PYear and [Period]=@Period and [SectionCode]=@SectionCode and [PositionCode]=@PositionCode", budgetKey).FirstOrDefault() == 0)
                    {
                        StringBuilder query = new StringBuilder();
                        query.AppendLine(" delete [dbo].[BudgetAll]  ");
                        query.AppendLine(" where [PYear] =@PYear and [Period]=@Period and [SectionCode]=@SectionCode and [PositionCode]=@PositionCode");
                        con.Execute(query.ToString(), budgetKey);
                    }
                    else
                    {
                        // Otherwise the budget is set back to the latest value held in history,
                        // the one the cancelled request overwrote.
                        var previousBudget = con.Query<int>("Select Budget from [BudgetHistory]  where [PYear] =@PYear and [Period]=@Period and [SectionCode]=@SectionCode and [PositionCode]=@PositionCode order by [MDT] desc", budgetKey).FirstOrDefault();

                        StringBuilder query2 = new StringBuilder();
                        query2.AppendLine("UPDATE [dbo].[BudgetAll] SET ");
                        query2.AppendLine(" [Budget]=@Budget");
                        query2.AppendLine(" ,[MDT]= GETDATE()");
                        query2.AppendLine(" where [PYear] =@PYear and [Period]=@Period and [SectionCode]=@SectionCode and [PositionCode]=@PositionCode ");

                        // Writes back the most recent history value. The history row itself is
                        // left in place.
                        con.Execute(query2.ToString(), new { master.PYear, master.Period, master.SectionCode, row.PositionCode, Budget = previousBudget });


                    }
                }
            }

        }
        #endregion
    }
}
