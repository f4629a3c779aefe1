/*
 * Plain row classes for requests and their payroll records, with no logic: property names stand
 * for column names, and nullable types mark columns that may be NULL. Some come in pairs that hold
 * much the same data under other names or types, such as PermissionRequestModel beside
 * TimePermissionsModel and SocialCareRequestModel beside LoanRequestModel, so copying one into the
 * other needs each field matched by hand. A mapping by name, as Dapper's, fills a property only
 * from a column of the same name and leaves the rest at their defaults.
 */
using System;

namespace DAL.Workflow.Models
{
    /// <summary>A row of WF_PermissionRequest.</summary>
    public class PermissionRequestModel
    {
        /// <summary>
        /// A long key, while TimePermissionsModel's MySerial and WebLinkSerial are int, which hold
        /// at most int.MaxValue, 2,147,483,647.
        /// </summary>
        public long PermissionRequestId { get; set; }
        /// <summary>
        /// EmployeeId here, but EmployeeCode in the payroll models, so a mapping by name does not
        /// pair the two.
        /// </summary>
        public int EmployeeId { get; set; }
        public DateTime? AddDate { get; set; }
        /// <summary>
        /// These names differ from TimePermissionsModel's Approved1 and Approved2 with their dates
        /// and comments, so nothing pairs them by name.
        /// </summary>
        public int? DepartmentApproval { get; set; }
        public int? HRApproval { get; set; }
        public DateTime? HRApprovalDate { get; set; }
        public string HRApprovalComment { get; set; }
        /// <summary>
        /// An ApproveRequestType value kept as a plain int: any int fits, only 0 and 1 have names
        /// there, and an unset MainType reads 0.
        /// </summary>
        public int MainType { get; set; }
        public int? Status { get; set; }
        public long? CancelRequestNumber { get; set; }
        public string Reason { get; set; }
        public DateTime? PermissionsDate { get; set; }
        /// <summary>
        /// TimeSpan here but string in TimePermissionsModel, so converting needs a chosen format;
        /// TimeSpan's default text for eight and a half hours is 08:30:00, and an unset value is
        /// 00:00:00.
        /// </summary>
        public TimeSpan TimeFrom { get; set; }
        public TimeSpan TimeTo { get; set; }
        public int? TotalMinutes { get; set; }
        public int? TotalMinutesActual { get; set; }
        public DateTime? ChangeDate { get; set; }
        public int? ComeLateOrOutEarly { get; set; }
        public int? TimePermissionCode { get; set; }
        public bool? Closed { get; set; }
        public DateTime? EquivalentDate { get; set; }
        public decimal? CurrentBalance { get; set; }
        public decimal? NewBalance { get; set; }
        public string PermissionsDateHijri { get; set; }
        /// <summary>
        /// Nullable here, while WF_ManpowerBudgetRequest holds PYear as int and Period as byte
        /// without null; a byte holds only 0 to 255.
        /// </summary>
        public int? PYear { get; set; }
        public byte? Period { get; set; }
        /// <summary>
        /// An int here but a byte? as InsteadOfTimeSignCode on the payroll row: 300 fits here, yet
        /// an unchecked cast to byte gives 44 (300 - 256) and a checked one throws.
        /// </summary>
        public int? InsteadTimeSignCode { get; set; }
        /// <summary>
        /// TimePermissionsModel has no property named PartShiftNo.
        /// </summary>
        public int? PartShiftNo { get; set; }
    }

    /// <summary>A row of the payroll TimePermissions table.</summary>
    public class TimePermissionsModel
    {
        public int MySerial { get; set; }
        public int WebLinkSerial { get; set; }
        public int EmployeeCode { get; set; }
        public string Reason { get; set; }
        public DateTime? PermissionsDate { get; set; }
        /// <summary>
        /// Times as text, unlike the TimeSpan pair in PermissionRequestModel; nothing here checks
        /// their form.
        /// </summary>
        public string TimeFrom { get; set; }
        public string TimeTo { get; set; }
        public int? TotalMinutes { get; set; }
        public int? TotalMinutesActual { get; set; }
        public DateTime? AddDate { get; set; }
        public DateTime? ChangeDate { get; set; }
        public int MainType { get; set; }
        public int? ComeLateOrOutEarly { get; set; }
        public int? TimePermissionCode { get; set; }
        public bool? Closed { get; set; }
        public DateTime? EquivalentDate { get; set; }
        public int? Approved1 { get; set; }
        public DateTime? Approved1Date { get; set; }
        public string Approved1Comment { get; set; }
        public int? Approved2 { get; set; }
        public DateTime? Approved2Date { get; set; }
        public string Approved2Comment { get; set; }
        public int? Status { get; set; }
        public decimal? CurrentBalance { get; set; }
        public decimal? NewBalance { get; set; }
        public string PermissionsDateHijri { get; set; }
        public int? PYear { get; set; }
        public byte? Period { get; set; }
        public byte? InsteadOfTimeSignCode { get; set; }
        public int? PartCode { get; set; }
        public DateTime? MDT { get; set; }
    }

    /// <summary>A row of WF_VacationRequest, under the payroll Vacations column names.</summary>
    public class VacationRequestModel
    {
        /// <summary>
        /// Serial and WebLinkSerial are non-nullable int here, as MySerial and WebLinkSerial are in
        /// TimePermissionsModel, while LoanRequestModel has WebLinkSerial as int?.
        /// </summary>
        public int Serial { get; set; }
        public int WebLinkSerial { get; set; }
        public int EmployeeCode { get; set; }
        public int? VacationTypeId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// The Hijri dates are separate text fields beside the DateTime ones, and nothing here
        /// keeps them in step; DateUtilities.ConvertDateToHijri produces such text in yyyy/MM/dd
        /// form.
        /// </summary>
        public string FromDateHijri { get; set; }
        public string ToDateHijri { get; set; }
        /// <summary>
        /// DaysCount is stored, not derived: nothing here works it out from FromDate and ToDate.
        /// </summary>
        public int? DaysCount { get; set; }
        public string Comment { get; set; }
        public int MainType { get; set; }
        public int? Status { get; set; }
        public int? Approved1 { get; set; }
        public int? Approved2 { get; set; }
        public DateTime? Approved2Date { get; set; }
        public string Approved2Comment { get; set; }
        public decimal? CurrentBalance { get; set; }
        public decimal? NewBalance { get; set; }
        public int? PYear { get; set; }
        public byte? Period { get; set; }
        public string AddByUserName { get; set; }
        public bool? ShowVacationTime { get; set; }
        public DateTime? MDT { get; set; }
    }

    public class RenewContractRequestModel
    {
        /// <summary>
        /// MasterRequestCode is int here and in the transfer, assignment and social care rows, but
        /// long in BackToWorkRequestModel, as WfMasterRequest.CancelRequestNumber is.
        /// </summary>
        public int MasterRequestCode { get; set; }
        public int EmployeeCode { get; set; }
        public int? ContractCode { get; set; }
        public DateTime? ContractFromDate { get; set; }
        public DateTime? ContractToDate { get; set; }
        public string ContractFromDateHijri { get; set; }
        public string ContractToDateHijri { get; set; }
        public DateTime? MDT { get; set; }
    }

    /// <summary>The employee's contract before a renewal, and the renewal's new values.</summary>
    public class ContractDataModel
    {
        public int Serial { get; set; }
        public int EmployeeCode { get; set; }
        public int? ContractCode { get; set; }
        public DateTime? ContractFromDateOld { get; set; }
        public DateTime? ContractToDateOld { get; set; }
        /// <summary>
        /// The new dates are named ContractDateNew and ContractExpireDateNew, not From and To as in
        /// RenewContractRequestModel.
        /// </summary>
        public int? ContractCodeNew { get; set; }
        public DateTime? ContractDateNew { get; set; }
        public DateTime? ContractExpireDateNew { get; set; }
        public DateTime? MDT { get; set; }
        public bool DocumentationDone { get; set; }
    }

    public class TransferRequestModel
    {
        public int MasterRequestCode { get; set; }
        public int EmployeeCode { get; set; }
        public DateTime? RequestDate { get; set; }
        public string RequestDateHijri { get; set; }
        public int? NewPositionCode { get; set; }
        public int? NewSectionCode { get; set; }
        public int? NewDivisionCode { get; set; }
        public int? NewDepartmentCode { get; set; }
        public int? NewCostCenter { get; set; }
        public int? NewLevelCode { get; set; }
        public int? NewGeneralTypeCode { get; set; }
        /// <summary>
        /// Old and New values come in pairs, except CostCenter, which lacks the Old prefix beside
        /// NewCostCenter, and NewDivisionCode and NewDepartmentCode, which have no old counterpart.
        /// </summary>
        public int? OldPositionCode { get; set; }
        public int? OldSectionCode { get; set; }
        public int? CostCenter { get; set; }
        public int? OldLevelCode { get; set; }
        public int? OldGeneralTypeCode { get; set; }
        public int? NewLocationCode { get; set; }
        public int? OldLocationCode { get; set; }
        public int? TransferType { get; set; }
    }

    public class AssignmentRequestModel
    {
        public int MasterRequestCode { get; set; }
        public int EmployeeCode { get; set; }
        public string Notes { get; set; }
        public DateTime? ContractStartDate { get; set; }
        public DateTime? ContractEndDate { get; set; }
        public int? SubContractCode { get; set; }
        public int? CurrencyCode { get; set; }
        public int? SalaryPayWayCode { get; set; }
        public int? BandCode { get; set; }
        /// <summary>
        /// Amount is decimal?, while the loan models hold LoanAmount as double.
        /// </summary>
        public decimal? Amount { get; set; }
        public int? SectionCode { get; set; }
        public int? CostCenter { get; set; }
        public int? PositionCode { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? MDT { get; set; }
    }

    public class SocialCareRequestModel
    {
        public int MasterRequestCode { get; set; }
        public int EmployeeCode { get; set; }
        /// <summary>
        /// Not nullable, so an unset count reads 0 and an unset RequestDate or CreationDate reads
        /// DateTime.MinValue; LoanRequestModel holds NumberOfInstallments as double? and
        /// RequestDate as DateTime?.
        /// </summary>
        public int NumberOfInstallments { get; set; }
        public double LoanAmount { get; set; }
        public DateTime RequestDate { get; set; }
        public string RequestDateHijri { get; set; }
        public DateTime CreationDate { get; set; }
        public int TrackCode { get; set; }
        public string RequestReason { get; set; }
        /// <summary>
        /// LoanBandCode here, BandCode in LoanRequestModel and AssignmentRequestModel.
        /// </summary>
        public int LoanBandCode { get; set; }
        public int? CalculateNumber { get; set; }
        public int SocialCareTypeCode { get; set; }
        public int? LevelCode { get; set; }
    }

    /// <summary>A row of the payroll LoansRequests table.</summary>
    public class LoanRequestModel
    {
        public int Serial { get; set; }
        public int EmployeeCode { get; set; }
        public DateTime? RequestDate { get; set; }
        public string RequestDateHijri { get; set; }
        public string RequestReason { get; set; }
        public double? LoanAmount { get; set; }
        public double? NumberOfInstallments { get; set; }
        public int? RequestStatusCode { get; set; }
        public int? StepNumber { get; set; }
        public int? TrackCode { get; set; }
        public string RecordAddBy { get; set; }
        public DateTime? RecordAddDate { get; set; }
        public string RecordLastChangeBy { get; set; }
        public DateTime? RecordChangeDate { get; set; }
        public int? WebLinkSerial { get; set; }
        public int? BandCode { get; set; }
        public int? CalculateNumber { get; set; }
        public int? SocialCareTypeCode { get; set; }
        public int? LevelCode { get; set; }
    }

    public class BackToWorkRequestModel
    {
        public long MasterRequestCode { get; set; }
        public int EmployeeCode { get; set; }
        public DateTime? BackToWorkDate { get; set; }
        public string BackToWorkDateHijri { get; set; }
        public string Notes { get; set; }
        public DateTime? CreationDate { get; set; }
    }
}
