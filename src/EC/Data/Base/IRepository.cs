/*
 * Generic per-entity repository contract covering queryable reads with related data included,
 * lookup by key, create, update, delete and raw SQL queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using EC.Models;

namespace EC.Data.Base {
    public interface IRepository<TEntity> where TEntity : class {
        #region Get Operations
        IQueryable<TEntity> Get(String includeProperties = "");

        /// <summary>
        /// Names the included navigation properties with lambda expressions instead of a string.
        /// </summary>
        IQueryable<TEntity> Get(params Expression<Func<TEntity, object>>[] includeProperties);

        TEntity GetById(object id);
        #endregion

        void Create(TEntity entity);
        void Update(TEntity entityToUpdate);
        /// <summary>
        /// Deletes by key; the overload below takes the entity itself.
        /// </summary>
        void Delete(object id);
        void Delete(TEntity entityToDelete);

        IEnumerable<TEntity> GetWithRawSql(string query, params object[] parameters);
    }
}
