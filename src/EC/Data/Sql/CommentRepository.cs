/*
 * Comment repository whose data access and CommentHistory handling come from the generic base
 * class.
 */
using EC.Data.Sql.Base;
using EC.Data.Repositories;
using EC.Models;

namespace EC.Data.Sql
{
    public class CommentRepository : RepositoryWithHistory<Comment,CommentHistory>, ICommentRepository
    {
        public CommentRepository(ECModelContext context) : base(context)
        {
        }
    }
}
