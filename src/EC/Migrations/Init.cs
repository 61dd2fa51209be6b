/*
 * Builds the initial schema for pages, layouts, comments, tags, users, their OpenIds and site
 * settings through Entity Framework code-first migration operations. Up opens a model context and,
 * for each of eight tables, records a CreateTable only when that table is not already in the
 * database, so it can run against a database where some or all tables already exist. Down takes
 * the schema apart with no such checks, in the order that foreign key constraints require.
 */
namespace EC.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using EC.Extensions;
    
    public partial class Init : DbMigration
    {
        /// <summary>
        /// Each guard checks the database at the moment Up is called, before any recorded table
        /// creation has run. A table that is skipped keeps its existing columns, keys and indexes,
        /// even if they differ from the definitions here.
        /// </summary>
        public override void Up()
        {
            // This context is used only for the IsTableExists checks below. It is disposed at the
            // end of Up.
            var context = new EC.Data.Sql.ECModelContext();

            // A comment must point at a page, through the required PageId foreign key, and that
            // column is indexed. Only Web may be null, and the comment body is capped at 4000
            // characters.
            if (!context.IsTableExists("Comments"))
            {
                CreateTable(
                    "Comments",
                    c => new
                        {
                            CommentId = c.Int(nullable: false, identity: true),
                            UserName = c.String(nullable: false, maxLength: 20),
                            Email = c.String(nullable: false, maxLength: 50),
                            Web = c.String(maxLength: 50),
                            SendResponseMail = c.Boolean(nullable: false),
                            CommentHtml = c.String(nullable: false, maxLength: 4000),
                            PageId = c.Int(nullable: false),
                            IsPublished = c.Boolean(nullable: false),
                            LastChanged = c.DateTime(nullable: false),
                            Created = c.DateTime(nullable: false),
                        })
                    .PrimaryKey(t => t.CommentId)
                    .ForeignKey("Pages", t => t.PageId)
                    .Index(t => t.PageId);
            }

            if (!context.IsTableExists("Layouts"))
            {
                CreateTable(
                    "Layouts",
                    c => new
                        {
                            LayoutId = c.Int(nullable: false, identity: true),
                            LayoutPath = c.String(nullable: false, maxLength: 500),
                            CssPath = c.String(nullable: false, maxLength: 4000),
                            Name = c.String(nullable: false, maxLength: 255),
                        })
                    .PrimaryKey(t => t.LayoutId);
            }

            // Every page needs a layout, because LayoutId is non-nullable and has a foreign key to
            // Layouts. ContentHtml and Summary have no maxLength, so they are nullable and
            // unbounded.
            if (!context.IsTableExists("Pages"))
            {
                CreateTable(
                    "Pages",
                    c => new
                        {
                            PageId = c.Int(nullable: false, identity: true),
                            Title = c.String(nullable: false, maxLength: 255),
                            Slug = c.String(nullable: false, maxLength: 255),
                            ContentHtml = c.String(),
                            LayoutId = c.Int(nullable: false),
                            IsCommentable = c.Boolean(nullable: false),
                            IsPublish = c.Boolean(nullable: false),
                            LastChanged = c.DateTime(nullable: false),
                            Published = c.DateTime(nullable: false),
                            Created = c.DateTime(nullable: false),
                            ShowPostList = c.Boolean(nullable: false),
                            Summary = c.String(),
                        })
                    .PrimaryKey(t => t.PageId)
                    .ForeignKey("Layouts", t => t.LayoutId)
                    .Index(t => t.LayoutId);
            }

            if (!context.IsTableExists("Tags"))
            {
                CreateTable(
                    "Tags",
                    c => new
                        {
                            TagId = c.Int(nullable: false, identity: true),
                            TagName = c.String(nullable: false, maxLength: 50),
                            TagSlug = c.String(nullable: false, maxLength: 50),
                        })
                    .PrimaryKey(t => t.TagId);
            }

            if (!context.IsTableExists("Users"))
            {
                CreateTable(
                    "Users",
                    c => new
                        {
                            UserId = c.Int(nullable: false, identity: true),
                            Username = c.String(nullable: false, maxLength: 4000),
                            FullName = c.String(nullable: false, maxLength: 50),
                            Email = c.String(nullable: false, maxLength: 100),
                            PortalRole_Value = c.String(maxLength: 4000),
                        })
                    .PrimaryKey(t => t.UserId);
            }

            // Each OpenId row belongs to exactly one user through the required, indexed UserId. A
            // user may therefore own several OpenIds, for example two rows with UserId 4.
            if (!context.IsTableExists("OpenIds"))
            {
                CreateTable(
                    "OpenIds",
                    c => new
                        {
                            OpenIdId = c.Int(nullable: false, identity: true),
                            UserId = c.Int(nullable: false),
                            OpenIdUrl = c.String(maxLength: 4000),
                        })
                    .PrimaryKey(t => t.OpenIdId)
                    .ForeignKey("Users", t => t.UserId)
                    .Index(t => t.UserId);
            }

            // Settings are stored as key/value rows. Both columns are nullable, and no unique
            // index is declared on SettingKey, so the schema does not prevent duplicate keys.
            if (!context.IsTableExists("SiteSettings"))
            {
                CreateTable(
                    "SiteSettings",
                    c => new
                        {
                            SiteSettingId = c.Int(nullable: false, identity: true),
                            SettingKey = c.String(maxLength: 4000),
                            SettingValue = c.String(maxLength: 4000),
                        })
                    .PrimaryKey(t => t.SiteSettingId);
            }

            // This is the many-to-many join between tags and pages. Its composite key lets a pair
            // such as tag 3 with page 7 appear only once. With cascadeDelete, deleting tag 3 or
            // page 7 also removes their rows here.
            if (!context.IsTableExists("TagPages"))
            {
                CreateTable(
                    "TagPages",
                    c => new
                        {
                            Tag_TagId = c.Int(nullable: false),
                            Page_PageId = c.Int(nullable: false),
                        })
                    .PrimaryKey(t => new { t.Tag_TagId, t.Page_PageId })
                    .ForeignKey("Tags", t => t.Tag_TagId, cascadeDelete: true)
                    .ForeignKey("Pages", t => t.Page_PageId, cascadeDelete: true)
                    .Index(t => t.Tag_TagId)
                    .Index(t => t.Page_PageId);
            }
            // Disposed only after all eight guards have read from the database.
            context.Dispose();
        }
        
        /// <summary>
        /// Reverses Up for all eight tables. Because there are no existence checks, it expects
        /// every table, index and foreign key created above to be present.
        /// </summary>
        public override void Down()
        {
            // The five indexes on foreign key columns are dropped before their constraints and
            // tables.
            DropIndex("TagPages", new[] { "Page_PageId" });
            DropIndex("TagPages", new[] { "Tag_TagId" });
            DropIndex("OpenIds", new[] { "UserId" });
            DropIndex("Pages", new[] { "LayoutId" });
            DropIndex("Comments", new[] { "PageId" });
            // Dropping all five foreign keys first removes every dependency between tables, so the
            // drops that follow do not hit a constraint still in place.
            DropForeignKey("TagPages", "Page_PageId", "Pages");
            DropForeignKey("TagPages", "Tag_TagId", "Tags");
            DropForeignKey("OpenIds", "UserId", "Users");
            DropForeignKey("Pages", "LayoutId", "Layouts");
            DropForeignKey("Comments", "PageId", "Pages");
            // The dependent tables TagPages and OpenIds go before Tags, Pages and Users, and Pages
            // goes before Layouts.
            DropTable("TagPages");
            DropTable("SiteSettings");
            DropTable("OpenIds");
            DropTable("Users");
            DropTable("Tags");
            DropTable("Pages");
            DropTable("Layouts");
            // Comments can be dropped last even though it referenced Pages, because its foreign
            // key was already removed above.
            DropTable("Comments");
        }
    }
}
