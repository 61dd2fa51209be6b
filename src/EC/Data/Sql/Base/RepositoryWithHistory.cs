using AutoMapper;
using EC.Data.Base;

namespace EC.Data.Sql.Base
{
    /// <summary>
    /// A repository that records every change of an entity in a history repository.
    /// </summary>
    /// <typeparam name="TEntity">Type of the entity.</typeparam>
    /// <typeparam name="THistoryEntity">Type of the history entity.</typeparam>
    public abstract class RepositoryWithHistory<TEntity, THistoryEntity> : Repository<TEntity> where TEntity : class where THistoryEntity : class
    {
        /// <summary>
        /// Shares this repository's context, so history rows are saved in the same unit of work as
        /// the change.
        /// </summary>
        private readonly IHistoryRepository<THistoryEntity> historyRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryWithHistory{TEntity, THistoryEntity}" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        protected RepositoryWithHistory(TransactionalDbContext context) : base(context)
        {
            historyRepository = new HistoryRepository<THistoryEntity>(context);
        }

        /// <summary>
        /// Base runs first so the audit fields are already stamped when the history snapshot is
        /// mapped.
        /// </summary>
        public override void Create(TEntity entity)
        {
            base.Create(entity);
            // Mapping is deferred through a delegate, so the snapshot reflects the entity whenever
            // Insert calls it.
            historyRepository.Insert(() => Mapper.Map<THistoryEntity>(entity), Models.CrudOperation.Create);
        }

        public override void Update(TEntity entityToUpdate)
        {
            base.Update(entityToUpdate);
            historyRepository.Insert(() => Mapper.Map<THistoryEntity>(entityToUpdate), Models.CrudOperation.Update);
        }

        public override void Delete(TEntity entityToDelete)
        {
            base.Delete(entityToDelete);
            // Delete(object id) reaches this override through virtual dispatch, so deletes by id
            // are recorded too.
            historyRepository.Insert(() => Mapper.Map<THistoryEntity>(entityToDelete), Models.CrudOperation.Delete);
        }
    }
}
