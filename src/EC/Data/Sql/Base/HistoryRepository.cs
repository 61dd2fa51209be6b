/*
 * Records history entities for a TransactionalDbContext. Insert takes a factory rather than an
 * entity and registers it on one of the context's save events; when the event fires, the entity is
 * built and stamped with its operation, user and time through reflection. Get and GetWithRawSql
 * read history without change tracking.
 */
using System;
using System.Data.Entity;
using System.Linq;
using EC.Data.Base;
using EC.Models;
using System.Security.Principal;
using System.Threading;

namespace EC.Data.Sql.Base
{
    public class HistoryRepository<TEntity> : IHistoryRepository<TEntity> where TEntity : class 
    {
        // Entity Framework ile core context ve operasyonlar için
        private readonly TransactionalDbContext context;
        private readonly DbSet<TEntity> entitiesDbSet;

        public HistoryRepository(TransactionalDbContext context)
        {
            this.context = context;
            entitiesDbSet = context.Set<TEntity>();
        }

        protected IPrincipal Principal
        {
            get { return Thread.CurrentPrincipal; }
        }

        public virtual IQueryable<TEntity> Get(string includeProperties = "")
        {
            IQueryable<TEntity> query = entitiesDbSet;

            // includeProperties is a comma-separated list of navigation paths; the empty default
            // adds no Include.
            foreach (var includeProperty in includeProperties.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                query = query.Include(includeProperty);

            return query.AsNoTracking();
        }

        public virtual void Insert(Func<TEntity> getEntity, CrudOperation operation)
        {
            // For Create and Update the history entity is built in the OnSaveChanged handler,
            // after the save, so getEntity sees the saved state; other operations build it in
            // OnSaveChanging, before the change is saved.
            if (operation == CrudOperation.Create || operation == CrudOperation.Update)
            {
                context.OnSaveChanged += (s, e) =>
                {
                    var entity = getEntity();
                    SetOperation(entity, operation);
                    SetLastUpdate(entity);
                    entitiesDbSet.Add(entity);
                };
                return;
            }
            context.OnSaveChanging += (s, e) =>
            {
                var entity = getEntity();
                SetOperation(entity, operation);
                SetLastUpdate(entity);
                entitiesDbSet.Add(entity);
            };
        }

        /// <summary>
        /// Raw query methodu
        /// </summary>
        /// <param name="query">SQL query</param>
        /// <param name="parameters">parametre</param>
        /// <returns></returns>
        public virtual IQueryable<TEntity> GetWithRawSql(string query, params object[] parameters)
        {
            return entitiesDbSet.SqlQuery(query, parameters).AsNoTracking().AsQueryable();
        }

        /// <summary>
        /// Entities without an Operation property are left as they are; the value is converted to
        /// CrudOperationWrapper before it is set.
        /// </summary>
        private static void SetOperation(TEntity entity, CrudOperation operation)
        {
            var operationProperty = entity.GetType().GetProperty("Operation");
            if (operationProperty != null)
            {
                operationProperty.SetValue(entity, (CrudOperationWrapper)operation, null);
            }
        }

        private static void SetLastUpdate(TEntity entity)
        {
            var lastIp = entity.GetType().GetProperty("LastModifiedUser");
            if (lastIp != null)
            {
                // The user name comes from the thread's current principal, and the time is local
                // DateTime.Now.
                lastIp.SetValue(entity, Thread.CurrentPrincipal.Identity.Name, null);
            }
            var lastTime = entity.GetType().GetProperty("LastModified");
            if (lastTime != null)
            {
                lastTime.SetValue(entity, DateTime.Now, null);
            }
        }
    }
}
