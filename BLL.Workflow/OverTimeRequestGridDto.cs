/*
 * Carries one overtime request as a grid row: the same five fields as OverTimeRequest, plus the
 * inherited LastUpdateDate.
 */
using System;

namespace Models.Workflow.AdministrativeRequests.Dto
{
    /// <summary>A row of the overtime requests grid.</summary>
    public class OverTimeRequestGridDto : RequestBaseModel
    {
        public int OverTimeRequestId { get; set; }
        public int EmployeeCode { get; set; }
        public DateTime RequestDate { get; set; }
        public double Hours { get; set; }
        public int Status { get; set; }
    }
}
