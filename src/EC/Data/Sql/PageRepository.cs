/*
 * Binds Page and PageHistory to the RepositoryWithHistory base over a given context, adding
 * nothing.
 */
using EC.Models;
using EC.Data.Repositories;

namespace EC.Data.Sql {
    public class PageRepository : EC.Data.Sql.Base.RepositoryWithHistory<Page, PageHistory>, IPageRepository {
        public PageRepository(ECModelContext context) : base(context) { }
    }
}
