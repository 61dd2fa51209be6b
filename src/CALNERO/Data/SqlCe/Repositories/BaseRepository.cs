/*
 * Serves as a base for repositories that reach Entity Framework through an injected IUnitOfWork.
 * It rejects a null unit of work at construction and exposes entity sets and entity-state changes
 * to subclasses.
 */
using System.Data;
using System.Data.Entity;

namespace CALNERO.Data.SqlCe.Repositories {
    public class BaseRepository {
        private IUnitOfWork _unitOfWork;
        public BaseRepository(IUnitOfWork unitOfWork) {
            if(unitOfWork == null) throw new System.ArgumentNullException("unitOfWork");
            UnitOfWork = unitOfWork;
        }

        protected IUnitOfWork UnitOfWork { get { return _unitOfWork; } set { _unitOfWork = value; } }

        /// <summary>
        /// The cast runs on every access, so a unit of work that is not a DbContext fails with
        /// InvalidCastException at first use, not at construction.
        /// </summary>
        private System.Data.Entity.DbContext Context { get { return (DbContext)UnitOfWork; } }
        protected virtual DbSet<TEntity> GetDbSet<TEntity>() where TEntity : class {
            return Context.Set<TEntity>();
        }
        protected virtual void SetEntityState(object entity, EntityState entityState) {
            Context.Entry(entity).State = entityState;
        }
    }
}
