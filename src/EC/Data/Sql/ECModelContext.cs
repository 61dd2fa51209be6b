/*
 * Maps the site's entities (pages, comments, layouts, tags, users, site settings, OpenIds and
 * their history records) to SQL tables through Entity Framework code-first. One DbSet is exposed
 * per entity, and when the model is built, one-to-many cascade deletes are dropped and column
 * rules are applied to five entity types by private static helpers. Saving uses the inherited
 * TransactionalDbContext.SaveChanges, which runs two base saves in transaction scopes and raises
 * the save events around them.
 */
namespace EC.Data.Sql
{
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.ModelConfiguration.Conventions;
    using EC.Data.Sql.Base;
    using EC.Models;



    public class ECModelContext : TransactionalDbContext
    {
        public ECModelContext()
        {            
        }

        /// <summary>
        /// Unlike the other constructors, this reaches a base constructor that does not turn off
        /// proxy creation or turn on lazy loading, so those keep the DbContext defaults.
        /// </summary>
        public ECModelContext(string connectionString)
            : base(connectionString)
        {            
        }

        /// <summary>
        /// The base passes true for connection ownership, so disposing this context also disposes
        /// the given connection.
        /// </summary>
        public ECModelContext(DbConnection connection): base(connection)
        {
            
        }
        

        public DbSet<Comment> Comments { get; set; }
        public DbSet<Layout> Layouts { get; set; }
        public DbSet<Tag> Tags { get; set; }
        public DbSet<User> Users { get; set; }

        public DbSet<Page> Pages { get; set; }
        public DbSet<SiteSetting> SiteSettings { get; set; }
        public DbSet<OpenId> OpenIds { get; set; }

        /// <summary>
        /// Neither these history sets nor SiteSettings and OpenIds are configured in
        /// OnModelCreating, so their keys and columns follow Entity Framework conventions.
        /// </summary>
        public DbSet<CommentHistory> CommentHistories { get; set; }
        public DbSet<LayoutHistory> LayoutHistories { get; set; }
        public DbSet<TagHistory> TagHistories { get; set; }
        public DbSet<UserHistory> UserHistories { get; set; }
        public DbSet<PageHistory> PageHistories { get; set; }
        public DbSet<SiteSettingHistory> SiteSettingHistories { get; set; }


        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Remove cascading delete because it is not permitted
            // by the DbContext.
            // http://www.asp.net/mvc/tutorials/getting-started-with-ef-using-mvc/handling-transactions-with-the-entity-framework-in-an-asp-net-mvc-application
            modelBuilder.Conventions.Remove<OneToManyCascadeDeleteConvention>();

            // Each helper configures a different entity, so their order does not matter.
            SetupPagesTableType(modelBuilder);
            SetupCommentsTable(modelBuilder);
            SetupLayoutsTable(modelBuilder);
            SetupTagsTable(modelBuilder);
            SetupUsersTable(modelBuilder);            
        }

        private static void SetupPagesTableType(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Page>().HasKey(page => page.PageId);

            // Identity makes the database assign PageId on insert, so a new Page gets its key only
            // after SaveChanges.
            modelBuilder.Entity<Page>().Property(page => page.PageId).
                HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);


            modelBuilder.Entity<Page>().Property(page => page.Title).
                IsRequired().HasMaxLength(255);

            modelBuilder.Entity<Page>().Property(page => page.Slug).
                IsRequired().HasMaxLength(255);

            // HasMaxLength(null) sets no length cap, so unlike Title and Slug at 255, the HTML may
            // be any length, or NULL.
            modelBuilder.Entity<Page>().Property(page => page.ContentHtml).
                IsOptional().HasMaxLength(null);
        }

        private static void SetupCommentsTable(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Comment>().HasKey(comment => comment.CommentId);

            modelBuilder.Entity<Comment>().Property(comment => comment.CommentId).
                HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            // Required but uncapped: every comment needs HTML, of any length.
            modelBuilder.Entity<Comment>().Property(comment => comment.CommentHtml).
                IsRequired().HasMaxLength(null);
        }

        private static void SetupLayoutsTable(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Layout>().HasKey(layout => layout.LayoutId);

            modelBuilder.Entity<Layout>().Property(layout => layout.LayoutId).
                HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            modelBuilder.Entity<Layout>().Property(layout => layout.LayoutPath).
                IsRequired().HasMaxLength(500);

            modelBuilder.Entity<Layout>().Property(layout => layout.Name).
                IsRequired().HasMaxLength(255);
        }

        private static void SetupTagsTable(DbModelBuilder modelBuilder)
        {
            // Only the key is set here; the other Tag columns follow conventions.
            modelBuilder.Entity<Tag>().HasKey(tag => tag.TagId);
        }

        private static void SetupUsersTable(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<User>().HasKey(user => user.UserId);

            // Unlike the other keys here, UserId gets no generated option, only a required rule.
            modelBuilder.Entity<User>().Property(user => user.UserId).
                IsRequired();
            modelBuilder.Entity<User>().Property(user => user.FullName).
                IsRequired().HasMaxLength(50);

            modelBuilder.Entity<User>().Property(user => user.Email).
                IsRequired().HasMaxLength(100);
        }

    }




}
