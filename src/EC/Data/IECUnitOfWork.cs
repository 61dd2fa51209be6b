/*
 * Extends the unit of work with one repository property for each entity area: tags, comments,
 * pages, layouts, site settings and users.
 */
using EC.Data.Base;
using EC.Data.Repositories;

namespace EC.Data {
    public interface IECUnitOfWork : IUnitOfWork {
        #region Repository Instance

        ITagRepository TagRepository { get; }

        ICommentRepository CommentRepository { get; }

        IPageRepository PageRepository { get; }

        ILayoutRepository LayoutRepository { get; }

        ISiteSettingRepository SiteSettingRepository { get; }

        IUserRepository UserRepository { get; }

        #endregion       
    }
}
