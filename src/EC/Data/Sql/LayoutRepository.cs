using EC.Data.Sql.Base;
using EC.Data.Repositories;
using EC.Models;

namespace EC.Data.Sql
{
    /// <summary>
    /// Repository to handle layouts
    /// </summary>
    public class LayoutRepository : RepositoryWithHistory<Layout, LayoutHistory>, ILayoutRepository
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LayoutRepository"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public LayoutRepository(ECModelContext context) : base(context)
        {
        }
    }
}
