using Microsoft.EntityFrameworkCore;
using SharedKernel.Global.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SharedKernel.Global.ViewModels
{
    /// <summary>
    /// A grid's request: the filter pairs (property name, value), the sort, and either a record
    /// count or a page.
    /// </summary>
    public class PagingModel<T>
    {
        public IEnumerable<KeyValuePair<string, T>> Element { get; set; }
        public string OrderByColumn { get; set; }
        public string OrderBy { get; set; }
        public int RecordSets { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class PagingResult<T>
    {
        public List<T> Items { get; set; }
        public int TotalCount { get; set; }
    }
}

namespace SST.ExtensionMethods.Paging
{
    public static class PagingExtensions
    {
        /// <summary>The first recordSets rows in the given order, and the count of all rows.</summary>
        public static Task<PagingResult<T>> ToPagingListAsync<T>(this IQueryable<T> query, int recordSets, string orderByColumn, string orderBy)
        {
            return query.ToPagingListAsync(1, recordSets, orderByColumn, orderBy);
        }

        /// <summary>Page pageNumber (from 1) of pageSize rows in the given order, and the count of all rows.</summary>
        public static async Task<PagingResult<T>> ToPagingListAsync<T>(this IQueryable<T> query, int pageNumber, int pageSize, string orderByColumn, string orderBy)
        {
            var row = Expression.Parameter(typeof(T), "row");
            var key = Expression.Property(row, orderByColumn);
            var sort = string.Equals(orderBy, "desc", StringComparison.OrdinalIgnoreCase) ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy);
            var ordered = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), sort, new[] { typeof(T), key.Type },
                query.Expression, Expression.Quote(Expression.Lambda(key, row))));
            return new PagingResult<T>
            {
                TotalCount = await query.CountAsync(),
                Items = await ordered.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync()
            };
        }
    }
}
