/*
 * Declares how requests are copied from the branch database to payroll: each call takes both
 * connection strings and a MainType, plus a request id or unit number, which Program passes as 0
 * when it is left out.
 */
namespace DAL.Workflow.IRepositories
{
    public interface ISyncWithPayRollRepo
    {
        void SyncPermissionRequestWithPayRoll(string branchConnectionString, string payrollConnectionString, int mainType, bool permissionNeedApprove, long permissionRequestId);

        void SyncVacationRequestWithPayRoll(string branchConnectionString, string payrollConnectionString, int mainType, long unitNumber);

        void SyncRequestWithPayRoll(int requestType, string connectionString, string payrollConnectionString, int mainType, long requestId = 0);
    }
}
