using System;
using System.Globalization;

namespace SharedKernel.Workflow
{
    /// <summary>
    /// Request types, as stored in WF_MasterRequests.RequestTypeCode.
    /// </summary>
    public enum LUPRequestTypes
    {
        Permission = 1,
        Transfer = 2,
        RenewContract = 3,
        Assignment = 4,
        SocialCare = 5,
        BackToWork = 6,
        Budgeting = 7
    }

    /// <summary>
    /// MainType of a request: 0 a new request, 1 a request that cancels another.
    /// </summary>
    public enum ApproveRequestType
    {
        Request = 0,
        CancelRequest = 1
    }
}

namespace SharedKernel.Global.Helper
{
    public static class DateUtilities
    {
        /// <summary>
        /// The Gregorian date as an Um Al-Qura (Hijri) date, yyyy/MM/dd.
        /// </summary>
        public static string ConvertDateToHijri(DateTime date)
        {
            var calendar = new UmAlQuraCalendar();
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}/{1:00}/{2:00}",
                calendar.GetYear(date), calendar.GetMonth(date), calendar.GetDayOfMonth(date));
        }
    }
}
