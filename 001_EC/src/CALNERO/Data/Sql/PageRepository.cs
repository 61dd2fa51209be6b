using CALNERO.Models;

namespace CALNERO.Data.Sql {
    /// <summary>
    /// All page data access, including history, comes from the shared base repository.
    /// </summary>
    public class PageRepository : CALNERO.Data.Sql.Base.RepositoryWithHistory<Page, PageHistory>, IPageRepository {
        public PageRepository(ECModelContext context) : base(context) { }
    }
}
