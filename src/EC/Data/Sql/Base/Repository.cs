using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using EC.Data.Base;

namespace EC.Data.Sql.Base
{
    /// <summary>
    /// The repository class (handles CRUD within the database)
    /// </summary>
    /// <typeparam name="TEntity">Type of the entity.</typeparam>
    public abstract class Repository<TEntity> : IRepository<TEntity> where TEntity : class
    {

        /// <summary>
        /// The same context is shared with any history repository built on it, so one save commits
        /// the entity and its history together.
        /// </summary>
        private readonly TransactionalDbContext context;
        private readonly DbSet<TEntity> entitySet;

        /// <summary>
        /// Initializes a new instance of the <see cref="Repository&lt;TEntity&gt;"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        protected Repository(TransactionalDbContext context)
        {
            this.context = context;
            entitySet = context.Set<TEntity>();
        }

        /// <summary>
        /// The IPrincipal representing the current user
        /// </summary>
        protected IPrincipal Principal
        {
            get { return Thread.CurrentPrincipal; }
        }
       
        /// <summary>
        /// Gets the entities.
        /// </summary>
        /// <param name="includeProperties">The include properties.</param>
        /// <returns>A queryable object of type <see cref="TEntity" />.</returns>
        public virtual IQueryable<TEntity> Get(string includeProperties = "")
        {
            // An empty or null include list returns the bare set with nothing eagerly loaded.
            IQueryable<TEntity> query = entitySet;
            if (!string.IsNullOrEmpty(includeProperties))
            {
                // Comma-separated navigation paths; empty pieces from "a,,b" or a trailing comma
                // are dropped, and spaces are kept as part of the name.
                query = includeProperties.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Aggregate(query, (current, includeProperty) => current.Include(includeProperty));
            }
            return query;
        }

        /// <summary>
        /// Gets the entities.
        /// </summary>
        /// <param name="includeProperties">The include properties.</param>
        /// <returns>A queryable object of type <see cref="TEntity" />.</returns>
        public IQueryable<TEntity> Get(params Expression<Func<TEntity, object>>[] includeProperties)
        {
            // With no expressions given, this returns the plain set.
            return includeProperties.Aggregate((IQueryable<TEntity>)entitySet, (current, includeProperty) => current.Include(includeProperty));   
        }


        /// <summary>
        /// Get's an entity by the specified id.
        /// </summary>
        /// <param name="id">Id of the entity to get.</param>
        /// <returns>An object of type <see cref="TEntity"/></returns>
        public virtual TEntity GetById(object id)
        {
            // Find checks entities already tracked by the context before querying, and returns
            // null when no row matches.
            return entitySet.Find(id);
        }

        /// <summary>
        /// Creates an entity on the database.
        /// </summary>
        /// <param name="entity">Entity to save in the database.</param>
        public virtual void Create(TEntity entity)
        {
            // Stamped before the entity is tracked, so the values are part of the pending insert.
            SetLastUpdate(entity);
            entitySet.Add(entity);

        }

        /// <summary>
        /// Deletes an entity from the database.
        /// </summary>
        /// <param name="id">Id of the object to delete.</param>
        public virtual void Delete(object id)
        {
            // If no row has this id, Find returns null and there is nothing left to delete.
            TEntity entityToDelete = entitySet.Find(id);
            if (entityToDelete != null)
                Delete(entityToDelete);
        }

        /// <summary>
        /// Deletes the specified entity from the database.
        /// </summary>
        /// <param name="entityToDelete">The entity to delete.</param>
        public virtual void Delete(TEntity entityToDelete)
        {
            // Attach first when detached, because Remove only accepts an entity the context is
            // tracking.
            if (context.Entry(entityToDelete).State == EntityState.Detached)
            {
                entitySet.Attach(entityToDelete);
            }
            entitySet.Remove(entityToDelete);
        }

        /// <summary>
        /// Updates an entity in the database.
        /// </summary>
        /// <param name="entityToUpdate">The entity to update.</param>
        public virtual void Update(TEntity entityToUpdate)
        {
            // Stamped before the state is set to Modified, so the new audit values are written
            // with every other column.
            SetLastUpdate(entityToUpdate);
            entitySet.Attach(entityToUpdate);
            // Marking the whole entity Modified writes every mapped column, not only the ones that
            // changed.
            context.Entry(entityToUpdate).State = EntityState.Modified;
        }

        /// <summary>
        /// Executes the specified SQL command and returns a list of updated objects
        /// </summary>
        /// <param name="query">The query to execute</param>
        /// <param name="parameters">The parameters for the command</param>
        /// <returns>An enumerable of the updated entities</returns>
        public virtual IEnumerable<TEntity> GetWithRawSql(string query, params object[] parameters)
        {
            // ToList runs the query now, so results come back even if the context is disposed
            // later.
            return entitySet.SqlQuery(query, parameters).ToList();
        }

        /// <summary>
        /// Sets the last updated time and user of the object via reflection.
        /// </summary>
        /// <typeparam name="T">A type with a property "LastModified" and "LastModifiedUser" of type <see cref="DateTime"/> and <see cref="string"/></typeparam>
        /// <param name="entity">The entity.</param>
        protected static void SetLastUpdate<T>(T entity)
        {
            // Found by name through reflection, so any entity without these properties is left
            // untouched.
            var info = entity.GetType().GetProperty("LastModifiedUser");

            if (info != null)
                info.SetValue(entity, Thread.CurrentPrincipal.Identity.Name, null);

            // Local server time, not UTC.
            info = entity.GetType().GetProperty("LastModified");
            if (info != null)
                info.SetValue(entity, DateTime.Now, null);
        }

    }
}
