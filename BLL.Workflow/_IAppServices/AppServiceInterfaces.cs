/*
 * Declares service contracts: two empty interfaces and the overtime grid query, which takes a
 * projection from OverTimeRequest to its grid row together with a paging, sort and filter model.
 */
using Models.Workflow;
using Models.Workflow.AdministrativeRequests.Dto;
using SharedKernel.Global.ViewModels;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace BLL.Workflow._IAppServices
{
    public interface ILogData
    {
    }

    public interface ISendMailData
    {
    }
}

namespace BLL.Workflow._IAppServices.AdministrativeRequests
{
    public interface IOverTimeRequestAppService
    {
        Task<PagingResult<OverTimeRequestGridDto>> GetAllRequestsApp(
            Expression<Func<OverTimeRequest, OverTimeRequestGridDto>> MapToGridDto, PagingModel<int> paging);
    }
}
