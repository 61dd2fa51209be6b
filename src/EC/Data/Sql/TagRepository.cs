using EC.Data.Sql.Base;
using EC.Data.Repositories;
using EC.Models;

namespace EC.Data.Sql
{
    /// <summary>
    /// Repository to handle tags.
    /// </summary>
    public class TagRepository : RepositoryWithHistory<Tag, TagHistory>, ITagRepository
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TagRepository"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public TagRepository(ECModelContext context) : base(context)
        {
        }
    }
}
