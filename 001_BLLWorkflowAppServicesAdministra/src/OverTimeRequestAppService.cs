using AutoMapper;
using BLL.BasicData._IValidationDrivers;
using BLL.Workflow._IAppServices.AdministrativeRequests;
using DAL.BasicData;
using DAL.Workflow;
using DAL.Workflow.Entities;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models.Workflow.AdministrativeRequests;
using Models.Workflow.AdministrativeRequests.Dto;
using SST.ExtensionMethods.Paging;
using SST.Global;
using DAL.BasicData.Entities;

namespace BLL.Workflow.AppServices.AdministrativeRequests
{
    /// <summary>
    /// صلاحية حجز طلبات عمل ساعات إضافية
    /// </summary>
    public partial class OverTimeRequestAppService : BLL.Workflow.WFCommonRequestFunctions, IOverTimeRequestAppService, BLL.Workflow._IAppServices.ILogData, BLL.Workflow._IAppServices.ISendMailData
    {
        #region الخدمات الاساسية
        #endregion
        #region مساعدة عامة

        #endregion
    }
}
