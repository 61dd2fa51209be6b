/*
 * Provides create, read, update and delete for layouts, and commits each write right away through
 * the unit of work. Query returns an unexecuted IQueryable with the requested eager loads applied,
 * for callers to filter further.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Data.Entity;
using System.Data;
using System.Linq.Expressions;
using CALNERO.Models;

namespace CALNERO.Data.SqlCe.Repositories {
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(ILayoutRepository))]
    public class LayoutRepository : BaseRepository, ILayoutRepository {
        [ImportingConstructor]
        public LayoutRepository(IUnitOfWork unitOfWork) : base(unitOfWork) {}

        public IQueryable<Layout> Query(params Expression<System.Func<Layout, object>>[] includeProperties) {
            IQueryable<Layout> query = GetDbSet<Layout>();
            //Apply eager loading
            foreach(Expression<System.Func<Layout, object>> navigationProperty in includeProperties) { query = query.Include(navigationProperty); }
            return query;
        }
        public Layout Get(int id) {
            // Find checks entities the context already tracks before querying the database, and
            // returns null when no layout has this key.
            return GetDbSet<Layout>().Find(id);
        }

        public void Create(Layout layout) {
            GetDbSet<Layout>().Add(layout);
            UnitOfWork.SaveChanges();
        }

        public void Update(Layout layout) {
            GetDbSet<Layout>().Attach(layout);
            // Marking the attached entity Modified flags every property, so the update writes all
            // columns, including unchanged ones.
            SetEntityState(layout, EntityState.Modified);
            UnitOfWork.SaveChanges();
        }

        public void Delete(int id) {
            Layout layout = GetDbSet<Layout>().Find(id);
            // A layout that is already gone counts as deleted.
            if(layout != null) GetDbSet<Layout>().Remove(layout);
            // SaveChanges also runs when nothing was removed; in that case there are no changes to
            // write.
            UnitOfWork.SaveChanges();
        }
    }
}
