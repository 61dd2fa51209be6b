/*
 * Provides one data-access session: a unit of work that holds one ECModelContext and hands out
 * repositories built on it. Each repository is created the first time its property is read and is
 * then cached. As a result, every repository from one instance shares the context that was also
 * passed to the base class.
 */
using System.ComponentModel.Composition;
using EC.Data.Sql.Base;
using EC.Data.Repositories;

namespace EC.Data.Sql {
    /// <summary>
    /// With the NonShared policy, MEF builds a new unit of work, and so a new context, for every
    /// import.
    /// </summary>
    [Export(typeof(IECUnitOfWork))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ECUnitOfWork : UnitOfWork, IECUnitOfWork {
        private readonly ECModelContext context;

        /// <summary>
        /// MEF calls this parameterless constructor, which creates its own context.
        /// </summary>
        [ImportingConstructor]
        public ECUnitOfWork() : this(new ECModelContext()) {
        }

        public ECUnitOfWork(ECModelContext context)
            : base(context) {
            this.context = context;
        }

        private ICommentRepository commentRepository;
        public ICommentRepository CommentRepository {
            // The first read builds and stores the repository, and later reads return the stored
            // one.
            get { return commentRepository ?? (commentRepository = new CommentRepository(context)); }
        }

        private ILayoutRepository layoutRepository;
        public ILayoutRepository LayoutRepository {
            get { return layoutRepository ?? (layoutRepository = new LayoutRepository(context)); }
        }

        private IPageRepository pageRepository;
        public IPageRepository PageRepository {
            get { return pageRepository ?? (pageRepository = new PageRepository(context)); }
        }

        private ISiteSettingRepository siteSettingRepository;
        public ISiteSettingRepository SiteSettingRepository {
            get { return siteSettingRepository ?? (siteSettingRepository = new SiteSettingRepository(context)); }
        }

        private ITagRepository tagRepository;
        public ITagRepository TagRepository {
            get { return tagRepository ?? (tagRepository = new TagRepository(context)); }
        }

        private IUserRepository userRepository;
        public IUserRepository UserRepository {
            get { return userRepository ?? (userRepository = new UserRepository(context)); }
        }
    }
}
