/*
 * Per-entity history store contract: query records, append a record tagged with the CRUD operation
 * that produced it, or query with raw SQL.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using EC.Models;

namespace EC.Data.Base {
    public interface IHistoryRepository<TEntity> where TEntity : class {
            IQueryable<TEntity> Get(string includeProperties = "");
            void Insert(Func<TEntity> entity,CrudOperation operation);
            IQueryable<TEntity> GetWithRawSql(string query, params object[] parameters);
    }
}
