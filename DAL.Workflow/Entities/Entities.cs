/*
 * Plain row classes for master, manpower budget and overtime requests, with no logic;
 * RequestBaseModel gives OverTimeRequest and its grid row their shared LastUpdateDate.
 */
using System;

namespace DAL.Workflow.Entities
{
    public class WfMasterRequest
    {
        public long? CancelRequestNumber { get; set; }
    }
}

namespace DAL.Workflow.Entities.RecruitRequests
{
    public class WF_ManpowerBudgetRequest
    {
        public int PYear { get; set; }
        public byte Period { get; set; }
        public int SectionCode { get; set; }
    }

    public class WF_ManpowerBudgetRequestDetails
    {
        public int PositionCode { get; set; }
        public int Budget { get; set; }
    }
}

namespace Models.Workflow
{
    /// <summary>
    /// Base of OverTimeRequest and OverTimeRequestGridDto; DescOrderBy's "desc" is the text that
    /// ToPagingListAsync compares, ignoring case, to choose OrderByDescending over OrderBy.
    /// </summary>
    public abstract class RequestBaseModel
    {
        /// <summary>Sort direction, newest first.</summary>
        public const string DescOrderBy = "desc";

        public DateTime LastUpdateDate { get; set; }
    }

    /// <summary>
    /// A request to work overtime (WF_OverTimeRequest).
    /// </summary>
    public class OverTimeRequest : RequestBaseModel
    {
        public int OverTimeRequestId { get; set; }
        public int EmployeeCode { get; set; }
        public DateTime RequestDate { get; set; }
        public double Hours { get; set; }
        public int Status { get; set; }
    }
}
