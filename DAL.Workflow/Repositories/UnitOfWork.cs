/*
 * Gives the services their data access: UnitOfWork owns one WorkflowContext, builds the overtime
 * repository over that same context, and disposes the context with itself. The repository hands
 * out untracked, projected queries that run only when they are enumerated.
 */
using DAL.Workflow.ApplicationContext;
using DAL.Workflow.Repositories;
using Microsoft.EntityFrameworkCore;
using Models.Workflow;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace DAL.Workflow._IUnitOfWork
{
    public interface IUnitOfWork : IDisposable
    {
        Repository<OverTimeRequest> OverTimeRequestRepository { get; }
    }
}

namespace DAL.Workflow.Repositories
{
    public class Repository<TEntity> where TEntity : class
    {
        private readonly WorkflowContext _context;

        public Repository(WorkflowContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The entity's rows, read without tracking, projected by the selector; still a query.
        /// </summary>
        public IQueryable<TResult> Collection<TResult>(Expression<Func<TEntity, TResult>> selector)
        {
            // Since the result is still an IQueryable, a later Where, OrderBy, Count, Skip or Take
            // joins the same SQL statement, and sorting by name must use a property of TResult.
            return _context.Set<TEntity>().AsNoTracking().Select(selector);
        }
    }

    public class UnitOfWork : _IUnitOfWork.IUnitOfWork
    {
        private readonly WorkflowContext _context;

        public UnitOfWork(WorkflowContext context)
        {
            _context = context;
            OverTimeRequestRepository = new Repository<OverTimeRequest>(context);
        }

        public Repository<OverTimeRequest> OverTimeRequestRepository { get; }

        public void Dispose()
        {
            // Disposing the unit of work disposes the context shared with its repository, so that
            // repository can no longer be used afterwards.
            _context.Dispose();
        }
    }
}
