/*
 * Disposable unit of work contract that creates history repositories, runs raw SQL, lists an
 * enum's members as key-value pairs and saves pending changes.
 */
using System;
using System.Collections.Generic;
using EC.Models;

namespace EC.Data.Base {
    public interface IUnitOfWork : IDisposable {
        List<KeyValue> GetEnumKeyValueList<TEnum>();

        IHistoryRepository<TEntity> CreateHistoryRepository<TEntity>() where TEntity : class, new();

        IEnumerable<TEnitity> GetWithRawSql<TEnitity>(string query, params object[] parameters)
            where TEnitity : class;

        void Save();
    }
}
