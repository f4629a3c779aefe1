-- The workflow (branch) database: the tables that the payroll sync reads and the overtime grid lists.
-- Plain DDL that SQL Server and SQLite both take.
create table ConfigParameter (ConfigKey nvarchar(100) not null primary key, ConfigValue nvarchar(500));
create table SecurityUser (SecurityUserCode int not null primary key, UserName nvarchar(100));
create table Employees (EmployeeCode int not null primary key, LevelCode int);

create table WF_OverTimeRequest (OverTimeRequestId int not null primary key, EmployeeCode int not null,
    RequestDate datetime not null, Hours float not null, Status int not null, LastUpdateDate datetime not null);

create table WF_PermissionRequest (PermissionRequestId bigint not null primary key, EmployeeId int not null,
    AddBy int, AddDate datetime, DepartmentApproval int, HRApproval int, HRApprovalUserId int, HRApprovalDate datetime,
    HRApprovalComment nvarchar(500), MainType int not null, Status int, CancelRequestNumber bigint, AddDateHijri nvarchar(10),
    HRApprovalDateHijri nvarchar(10), TrackCode int, Reason nvarchar(500), PermissionsDate datetime, TimeFrom time not null,
    TimeTo time not null, TotalMinutes int, TotalMinutesActual int, LastChangeBy int, ChangeDate datetime, ComeLateOrOutEarly int,
    TimePermissionCode int, Closed bit, EquivalentDate datetime, CurrentBalance decimal(18, 3), NewBalance decimal(18, 3),
    PermissionsDateHijri nvarchar(10), PYear int, Period tinyint, InsteadTimeSignCode int, PartShiftNo int, IsSynced bit not null default 0);

create table WF_VacationRequest (VacationRequestId int not null primary key, EmployeeId int not null, VacationTypeId int,
    FromDate datetime, ToDate datetime, DaysCount int, Comment nvarchar(500), AddBy int, AddDate datetime, DepartmentApproval int,
    HRApproval int, HRApprovalUserId int, HRApprovalDate datetime, HRApprovalComment nvarchar(500), MainType int not null, Status int,
    CalcelLink int, CancelRequestNumber int, CurrentBalance decimal(18, 3), NewBalance decimal(18, 3), FromDateHijri nvarchar(10),
    ToDateHijri nvarchar(10), AddDateHijri nvarchar(10), HRApprovalDateHijri nvarchar(10), ReplacementEmployeeCode int, RequesStatus int,
    TrackCode int, StepNumber int, SalaryAdvanceRequired bit, AirTicketRequired bit, Canceled bit, UnitNumber int, ShowVacationTime bit,
    MissionPlaceCode int, PYear int, Period tinyint, EffectDaysCount int, IsSynced bit not null default 0);

create table WF_MasterRequests (MasterRequestCode int not null primary key, RequestTypeCode int not null, EmployeeCode int not null,
    DepartmentApproval int, MainType int not null, Canceled bit, CancelRequestNumber int, RequestDate datetime,
    RequestDateHijri nvarchar(10), TrackCode int, CreationDate datetime, IsSynced bit not null default 0);

create table WF_RenewContractRequests (MasterRequestCode int not null primary key, ContractCode int, ContractFromDate datetime,
    ContractToDate datetime, IsDocumented bit);

create table WF_TransferRequest (MasterRequestCode int not null primary key, NewPositionCode int, NewSectionCode int,
    NewDivisionCode int, NewDepartmentCode int, NewCostCenter int, NewLevelCode int, NewGeneralTypeCode int, OldPositionCode int,
    OldSectionCode int, OldDivisionCode int, OldDepartmentCode int, CostCenter int, OldLevelCode int, OldGeneralTypeCode int,
    NewLocationCode int, OldLocationCode int, TransferType int);

create table WF_AssignmentRequests (MasterRequestCode int not null primary key, Notes nvarchar(500), ContractStartDate datetime,
    ContractEndDate datetime, SubContractCode int, CurrencyCode int, SalaryPayWayCode int, BandCode int, Amount decimal(18, 3),
    SectionCode int, CostCenter int, ProjectCode int, PositionCode int);

create table WF_SocialCareTypes (SocialCareTypeCode int not null primary key, EmployeePercentage float, BandCode int, CalculateNumber int);
create table WF_SocialCareRequest (MasterRequestCode int not null primary key, SocialCareTypeCode int not null, Cost float,
    LoanInstallments int, Notes nvarchar(500));

create table WF_BackToWorkRequest (MasterRequestCode int not null primary key, BackToWorkDate datetime,
    BackToWorkDateHijri nvarchar(10), Notes nvarchar(500));

create table WF_ManpowerBudgetRequest (MasterRequestCode int not null primary key, PYear int not null, Period tinyint not null,
    SectionCode int not null);
create table WF_ManpowerBudgetRequestDetails (MasterRequestCode int not null, PositionCode int not null, Budget int not null,
    primary key (MasterRequestCode, PositionCode));
