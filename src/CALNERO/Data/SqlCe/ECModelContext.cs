/*
 * Makes an Entity Framework context serve as the application's unit of work, exported through MEF
 * as IUnitOfWork with a non-shared creation policy. Repositories cast the imported unit of work
 * back to this context to reach its entity sets. They commit through the explicit
 * IUnitOfWork.SaveChanges, which wraps the base save in a transaction scope and traces any failure
 * before rethrowing it. OnModelCreating turns off cascading deletes for one-to-many relationships,
 * then sets keys, identity columns, required flags and column lengths entity by entity.
 */
using System;
using System.ComponentModel.Composition;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Conventions.Edm;
using System.Diagnostics;
using System.Transactions;
using CALNERO.Models;
using System.Data.Entity.Validation;
using System.Linq;

namespace CALNERO.Data.SqlCe {
    /// <summary>
    /// NonShared means every import of IUnitOfWork receives a new context instance rather than one
    /// shared across the container.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IUnitOfWork))]
    public class ECModelContext : DbContext, IUnitOfWork {

        #region IUnitOfWork Implementation
        public DbSet<Comment> Comments { get; set; }
        public DbSet<Layout> Layouts { get; set; }
        public DbSet<Tag> Tags { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<Page> Pages { get; set; }
        public DbSet<SiteSetting> SiteSettings { get; set; }
        public DbSet<OpenId> OpenIds { get; set; }

        /// <summary>
        /// This is an explicit interface implementation, so only callers holding an IUnitOfWork get
        /// the transaction and tracing; calling SaveChanges on the context type itself goes
        /// straight to DbContext.SaveChanges.
        /// </summary>
        void IUnitOfWork.SaveChanges() {
            try {
                // Required joins an ambient transaction if one already exists, otherwise it starts
                // a new one.
                using(var transaction = new TransactionScope(TransactionScopeOption.Required)) {
                    base.SaveChanges();
                    // This line is reached only when the save succeeds; if the save throws, the
                    // scope is disposed without Complete and the transaction rolls back.
                    transaction.Complete();
                }
            }catch (DbEntityValidationException dbDbEntityValidationException) {
                // This catch must come before the general one, which would also match it. The
                // exception's own message does not list the per-property failures, so the loop
                // below flattens and traces each entity's errors.
                Trace.Write(dbDbEntityValidationException.Message);
                foreach (DbValidationError validationError in dbDbEntityValidationException.EntityValidationErrors.SelectMany(error => error.ValidationErrors)) {
                    Trace.Write(validationError.ErrorMessage);
                }
                // A bare throw keeps the original stack trace, so callers still see the failure
                // after it has been traced.
                throw;
            } catch (Exception ex) {
                Trace.Write(ex.Message);
                throw;
            }
        }

        #endregion

        protected override void OnModelCreating(ModelBuilder modelBuilder) {
            // Without this convention, deleting a principal row does not delete its one-to-many
            // dependents. The user repository therefore removes a user's OpenId rows itself before
            // removing the user.
            modelBuilder.Conventions.Remove<OneToManyCascadeDeleteConvention>();

            SetupPagesTableType(modelBuilder);
            SetupCommentsTable(modelBuilder);
            SetupLayoutsTable(modelBuilder);
            SetupTagsTable(modelBuilder);
            SetupUsersTable(modelBuilder);
        }
        private static void SetupPagesTableType(ModelBuilder modelBuilder) {
            //Setup the primary key for the Pages Table
            modelBuilder.Entity<Page>().HasKey(page => new { page.PageId });

            //Setup PageId
            modelBuilder.Entity<Page>().Property(page => page.PageId)
                .HasDatabaseGenerationOption(System.ComponentModel.DataAnnotations.DatabaseGenerationOption.Identity);

            //Setup Page Title
            modelBuilder.Entity<Page>().Property(page => page.Title)
                .IsRequired().HasMaxLength(255);

            //Setup Page Slug
            modelBuilder.Entity<Page>().Property(page => page.Slug)
                .IsRequired().HasMaxLength(255);

            //Setup Page Content
            modelBuilder.Entity<Page>().Property(page => page.ContentHtml)
                .IsOptional().HasMaxLength(null);

        }
        private static void SetupCommentsTable(ModelBuilder modelBuilder) {
            //Setup primary Key
            modelBuilder.Entity<Comment>().HasKey(comment => comment.CommentId);

            //Setup wheather or not this is an Identity Column
            modelBuilder.Entity<Comment>().Property(comment => comment.CommentId)
                .HasDatabaseGenerationOption(System.ComponentModel.DataAnnotations.DatabaseGenerationOption.Identity);

            //Setup CommentHtmlColumn
            modelBuilder.Entity<Comment>().Property(comment => comment.CommentHtml)
                .IsRequired().HasMaxLength(null);
        }
        private static void SetupLayoutsTable(ModelBuilder modelBuilder) {
            //Setup primary Key
            modelBuilder.Entity<Layout>().HasKey(layout => layout.LayoutId);

            //Setup wheather or not this is an Identity Column
            modelBuilder.Entity<Layout>().Property(layout => layout.LayoutId)
                .HasDatabaseGenerationOption(System.ComponentModel.DataAnnotations.DatabaseGenerationOption.Identity);

            //Setup LayoutPath
            modelBuilder.Entity<Layout>().Property(layout => layout.LayoutPath)
                .IsRequired().HasMaxLength(500);

            //Setup Name
            modelBuilder.Entity<Layout>().Property(layout => layout.Name)
                .IsRequired().HasMaxLength(255);
        }
        /// <summary>
        /// Tags get only a key here; all their other columns follow Entity Framework's default
        /// conventions.
        /// </summary>
        private static void SetupTagsTable(ModelBuilder modelBuilder) {
            //Setup primary Key
            modelBuilder.Entity<Tag>().HasKey(tag => new { tag.TagId });
        }
        private static void SetupUsersTable(ModelBuilder modelBuilder) {
            //Setup primary Key
            modelBuilder.Entity<User>().HasKey(user => user.UserId);

            modelBuilder.Entity<User>().Property(c => c.UserId)
                .IsRequired();

            modelBuilder.Entity<User>().Property(c => c.FullName)
                .IsRequired().HasMaxLength(50);

            modelBuilder.Entity<User>().Property(c => c.Email)
                .IsRequired().HasMaxLength(100);
        }
    }
}
