-- Stand-in for the payroll system's database (not this project's): the tables and columns that the
-- payroll sync names, typed as the sync reads and writes them.
create table Employees (EmployeeCode int not null primary key, ContractCode int, ContractDate datetime, ContractExpireDate datetime,
    ContractDateHijri nvarchar(10), ContractExpireDateHijri nvarchar(10), DivisionCode int, DepartmentCode int, SectionCode int,
    PositionCode int, CostCenter int, GeneralTypeCode int, LocationCode int, LevelCode int, HRStatusCode int, ResignationCode int,
    ResignationDate datetime, MDT datetime);
create table EmployeesExtend (EmployeeExtendCode int not null primary key, LastStartDate datetime, TempResignationDateUse bit,
    TempResignationDate datetime, TempResignationDateHijri nvarchar(10));
create table ChangeHRStatus (EmployeeCode int not null, NewStatus int, OldStatus int, EffectDate datetime, EffectDateHijri nvarchar(10),
    MyComment nvarchar(500), RecordAddBy nvarchar(50), RecordAddDate datetime, ResignationRequestNumber int, MDT datetime);

create table TimePermissions (MySerial int not null primary key, EmployeeCode int not null, Reason nvarchar(500), PermissionsDate datetime,
    TimeFrom nvarchar(5), TimeTo nvarchar(5), TotalMinutes int, TotalMinutesActual int, AddDate datetime, ChangeDate datetime, MainType int,
    ComeLateOrOutEarly int, TimePermissionCode int, Closed bit, EquivalentDate datetime, Approved1 int, Approved1Date datetime,
    Approved1Comment nvarchar(500), Approved2 int, Approved2Date datetime, Approved2Comment nvarchar(500), Status int,
    CurrentBalance decimal(18, 3), NewBalance decimal(18, 3), PermissionsDateHijri nvarchar(10), PYear int, Period tinyint,
    InsteadOfTimeSignCode tinyint, PartCode int, MDT datetime, WebLinkSerial int);

create table Closing (PYear int not null, Period tinyint not null, primary key (PYear, Period));
create table Vacations (Serial int not null primary key, WebLinkSerial int, EmployeeCode int not null, VacationTypeId int, FromDate datetime,
    ToDate datetime, FromDateHijri nvarchar(10), ToDateHijri nvarchar(10), DaysCount int, Comment nvarchar(500), MainType int, Status int,
    Approved1 int, Approved2 int, Approved2Date datetime, Approved2Comment nvarchar(500), CurrentBalance decimal(18, 3),
    NewBalance decimal(18, 3), PYear int, Period tinyint, AddByUserName nvarchar(100), MDT datetime);

create table ContractsRenewal (Serial int not null primary key, EmployeeCode int not null, ContractCodeOld int, ContractDateOld datetime,
    ContractExpireDateOld datetime, ContractCodeNew int, ContractDateNew datetime, ContractExpireDateNew datetime, MDT datetime,
    DocumentationDone bit);
create table Promotions (Serial int not null primary key, EmployeeCode int not null, PromotionDate datetime, PromotionDateHijri nvarchar(10),
    OldSection int, OldPosition int, NewSection int, NewPosition int, Closed bit, MDT datetime, OldCostCenter int, OldGeneralTypeCode int,
    NewCostCenter int, NewGeneralTypeCode int, NewLocation int, OldLocation int, NewLevel int, OldLevel int, PromotionReasonCode int);
create table EmployeesSubContracts (Serial int not null primary key, EmployeeCode int not null, SubContractCode int,
    SubContractDate datetime, SubContractExpireDate datetime, AssignmentTitle nvarchar(500), RecordAddBy nvarchar(50),
    RecordAddDate datetime, MDT datetime, BandCode int, CurrencyCode int, SalaryPayWayCode int, Amount decimal(18, 3), SectionCode int,
    CostCenter int, Closed bit, SubContractPositionCode int);
create table LoansRequests (Serial int not null primary key, EmployeeCode int not null, RequestDate datetime,
    RequestDateHijri nvarchar(10), RequestReason nvarchar(500), LoanAmount float, NumberOfInstallments float, RequestStatusCode int,
    StepNumber int, TrackCode int, RecordAddBy nvarchar(50), RecordAddDate datetime, RecordLastChangeBy nvarchar(50),
    RecordChangeDate datetime, InstallmentLinkSerial int, WebLinkSerial int, MDT datetime, BandCode int, CalculateNumber int,
    InstallmentTypeCode int);

create table BudgetAll (PYear int not null, Period tinyint not null, SectionCode int not null, PositionCode int not null, Budget int,
    MDT datetime, primary key (PYear, Period, SectionCode, PositionCode));
create table BudgetHistory (PYear int not null, Period tinyint not null, SectionCode int not null, PositionCode int not null, Budget int,
    MDT datetime);
