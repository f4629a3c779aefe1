/*
 * Constructs the overtime-request service from a unit of work; its other part, GetAllRequestsApp,
 * queries that unit's overtime repository to return filtered, sorted grid pages.
 */
using BLL.Workflow._IAppServices;
using BLL.Workflow._IAppServices.AdministrativeRequests;
using DAL.Workflow;
using DAL.Workflow._IUnitOfWork;
using DAL.Workflow.Entities;
using Microsoft.EntityFrameworkCore;
using Models.Workflow.AdministrativeRequests;
using Models.Workflow.AdministrativeRequests.Dto;
using SST.ExtensionMethods.Paging;

namespace BLL.Workflow.AppServices.AdministrativeRequests
{
    /// <summary>
    /// صلاحية حجز طلبات عمل ساعات إضافية
    /// </summary>
    public partial class OverTimeRequestAppService : WFCommonRequestFunctions, IOverTimeRequestAppService, ILogData, ISendMailData
    {
        #region الخدمات الاساسية
        /// <summary>
        /// The base constructor keeps the unit of work as UnitOfWork, the only source
        /// GetAllRequestsApp uses for the overtime repository.
        /// </summary>
        public OverTimeRequestAppService(IUnitOfWork unitOfWork) : base(unitOfWork)
        {
        }
        #endregion
        #region مساعدة عامة

        #endregion
    }
}
