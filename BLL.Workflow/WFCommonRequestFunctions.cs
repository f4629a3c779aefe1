using DAL.Workflow._IUnitOfWork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace BLL.Workflow
{
    /// <summary>
    /// What the workflow request services share: the unit of work, and the grid filter.
    /// </summary>
    public abstract class WFCommonRequestFunctions
    {
        protected WFCommonRequestFunctions(IUnitOfWork unitOfWork)
        {
            UnitOfWork = unitOfWork;
        }

        protected IUnitOfWork UnitOfWork { get; }

        /// <summary>
        /// A filter from pairs of a property name and a value: a row stays when each named property
        /// equals its value. No pairs, no filter.
        /// </summary>
        protected static Expression<Func<TEntity, bool>> ConvertIEnumerableToExpressionFilter<TEntity, TValue>(IEnumerable<KeyValuePair<string, TValue>> elements)
        {
            var row = Expression.Parameter(typeof(TEntity), "row");
            Expression body = Expression.Constant(true);
            foreach (var (name, value) in elements ?? Enumerable.Empty<KeyValuePair<string, TValue>>())
            {
                var property = Expression.Property(row, name);
                var type = Nullable.GetUnderlyingType(property.Type) ?? property.Type;
                body = Expression.AndAlso(body, Expression.Equal(property, Expression.Constant(Convert.ChangeType(value, type), property.Type)));
            }
            return Expression.Lambda<Func<TEntity, bool>>(body, row);
        }
    }
}
