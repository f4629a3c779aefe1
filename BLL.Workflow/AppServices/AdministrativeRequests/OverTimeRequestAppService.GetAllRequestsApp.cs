/*
 * Returns one page of overtime requests for a grid: each request is projected to a grid row by the
 * caller's mapping, rows are filtered by the paging element, and a missing sort column or
 * direction gets a default. The paging model is then passed to one of two paging calls, picked by
 * whether RecordSets is set.
 */
using BLL.Workflow._IAppServices;
using BLL.Workflow._IAppServices.AdministrativeRequests;
using DAL.Workflow._IUnitOfWork;
using Models.Workflow;
using Models.Workflow.AdministrativeRequests.Dto;
using SharedKernel.Global.ViewModels;
using SST.ExtensionMethods.Paging;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using static System.String;
using static Models.Workflow.AdministrativeRequests.Dto.OverTimeRequestGridDto;

namespace BLL.Workflow.AppServices.AdministrativeRequests
{
    public partial class OverTimeRequestAppService : WFCommonRequestFunctions,
        IOverTimeRequestAppService, ILogData, ISendMailData
    {
        public Task<PagingResult<OverTimeRequestGridDto>> GetAllRequestsApp(
            Expression<Func<OverTimeRequest, OverTimeRequestGridDto>> MapToGridDto, PagingModel<int> paging)
        {
            // The filter is built against grid rows, not entities, so it applies after the
            // projection.
            var filter = ConvertIEnumerableToExpressionFilter<OverTimeRequestGridDto, int>(paging.Element);

            // A null or empty column falls back to LastUpdateDate, so a sort column always reaches
            // the paging call.
            paging.OrderByColumn = !IsNullOrEmpty(paging.OrderByColumn) ? paging.OrderByColumn
                : nameof(RequestBaseModel.LastUpdateDate);

            // A null direction falls back to DescOrderBy.
            paging.OrderBy = paging.OrderBy ?? RequestBaseModel.DescOrderBy;

            // A non-default RecordSets wins, and PageNumber and PageSize are ignored; otherwise
            // those two choose the page.
            if (paging.RecordSets != default)

                return UnitOfWork.OverTimeRequestRepository.Collection(MapToGridDto)
                                 .Where(filter)
                                 .ToPagingListAsync(paging.RecordSets, paging.OrderByColumn, paging.OrderBy);

            else
                return UnitOfWork.OverTimeRequestRepository.Collection(MapToGridDto)
                                 .Where(filter)
                                 .ToPagingListAsync(paging.PageNumber, paging.PageSize, paging.OrderByColumn, paging.OrderBy);
        }
    }
}
