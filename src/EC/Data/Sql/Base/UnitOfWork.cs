using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using EC.Data.Base;
using EC.Models;

namespace EC.Data.Sql.Base
{
    /// <summary>
    /// NonShared gives each import its own instance, and with it its own context.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [InheritedExport]
    public abstract class UnitOfWork : IUnitOfWork
    {
        #region Fields

        /// <summary>
        /// Using EntityFramework DbContext
        /// </summary>
        private readonly TransactionalDbContext context;

        /// <summary>
        /// Whether is disposed
        /// </summary>
        private bool disposed = false;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitOfWork"/> class.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        protected UnitOfWork(TransactionalDbContext context)
        {
            this.context = context;
            // With proxy creation off there are no lazy-loading proxies, so navigation properties
            // load only when included or loaded explicitly.
            this.context.Configuration.LazyLoadingEnabled = true;
            this.context.Configuration.ProxyCreationEnabled = false;
        }
        #endregion

        #region Methods

        public static List<KeyValue> GetEnumKeyValueList<TEnum>()
        {
            // Key is the member name and Value its localized text. GetNames and GetValues share
            // the same order, so index i pairs each name with its own value.
            var result = Enum.GetNames(typeof(TEnum)).Select((t, i) => new KeyValue() { Key = t, Value = GetLocalizationName(Enum.GetValues(typeof(TEnum)).GetValue(i).ToString()) }).ToList();
            return result;
        }
        /// <summary>
        /// The get with raw sql.
        /// </summary>
        /// <param name="query">
        /// The query.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <typeparam name="TEnitity">
        /// </typeparam>
        /// <returns>
        /// The <see cref="IEnumerable"/>.
        /// </returns>
        public IEnumerable<TEnitity> GetWithRawSql<TEnitity>(string query, params object[] parameters) where TEnitity : class
        {
            // ToList runs the query now, so the results stay usable after the context is disposed.
            return context.Database.SqlQuery<TEnitity>(query, parameters).ToList();
        }

        /// <summary>
        /// The save.
        /// </summary>
        public void Save()
        {
            this.context.SaveChanges();
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public IHistoryRepository<TEntity> CreateHistoryRepository<TEntity>() where TEntity : class, new()
        {
            // The repository shares this context, so its changes are committed by Save and end
            // with Dispose.
            return new HistoryRepository<TEntity>(context);
        }

        #endregion

        #region Privates

        /// <summary>The get enum key value list.</summary>
        /// <typeparam name="TEnum">GetType of Enum</typeparam>
        /// <returns> The <see cref="List"/>. </returns>
        List<KeyValue> IUnitOfWork.GetEnumKeyValueList<TEnum>()
        {
            return GetEnumKeyValueList<TEnum>();
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.context.Dispose();
                }
            }

            // Later Dispose calls find the flag set and do nothing.
            this.disposed = true;
        }

        /// <summary>
        /// The get localization name.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string GetLocalizationName(string name)
        {
            // Every enum member name must match a public static property on ModelLocalization;
            // otherwise prop is null and the next line throws.
            var prop = typeof(EC.Properties.ModelLocalization).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            return (string)prop.GetValue(prop.DeclaringType, null);
        }
        #endregion
    }
}
