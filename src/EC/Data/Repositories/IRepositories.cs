/*
 * One empty interface per model type, each only naming IRepository of that type; TagRepository,
 * for one, implements ITagRepository.
 */
using EC.Data.Base;
using EC.Models;

namespace EC.Data.Repositories
{
    public interface ICommentRepository : IRepository<Comment>
    {
    }

    public interface ILayoutRepository : IRepository<Layout>
    {
    }

    public interface IPageRepository : IRepository<Page>
    {
    }

    public interface ITagRepository : IRepository<Tag>
    {
    }

    public interface IUserRepository : IRepository<User>
    {
    }
}
