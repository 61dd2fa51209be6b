/*
 * Moves the database schema to a form with change tracking. It adds six history tables and
 * LastModified and LastModifiedUser columns on the main tables, and it rebuilds keys, indexes and
 * foreign keys over long columns. Up queues plain table and column changes, then reads the live
 * database through ECModelContext and DatabaseExtension to decide which renames and which index,
 * key and foreign-key drops to queue. That lets it run on databases whose object names differ.
 * ChangeColumnType narrows string columns by copying them through a temporary column. Down removes
 * the added columns and tables.
 */
using System;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Builders;
using System.Data.Entity.Migrations.Infrastructure;
using System.Data.Entity.Migrations.Model;

using EC.Data.Sql;
using EC.Extensions;

namespace EC.Migrations
{
    using System.Data.Entity.Migrations;
    
    /// <summary>
    /// Implements IMigrationMetadata by hand, so the migrations runtime takes its Id, Source and
    /// Target from the explicit properties below rather than from generated resources.
    /// </summary>
    public sealed class V2 : DbMigration, IMigrationMetadata
    {
        /// <summary>
        /// The migrations history table records this migration under this Id. The runtime orders
        /// migrations by comparing Ids, so the leading digits fix where V2 runs relative to the
        /// others. Changing the Id makes an already updated database treat V2 as not applied.
        /// </summary>
        string IMigrationMetadata.Id
        {
            get { return "201203281108398_V2"; }
        }
        
        /// <summary>
        /// Returns null, so no source model snapshot is supplied for this migration.
        /// </summary>
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        /// <summary>
        /// The runtime reads this stored string as the model state after this migration and
        /// compares it with the current model. Treat it as opaque: editing any part of it by hand
        /// breaks that comparison.
        /// </summary>
        string IMigrationMetadata.Target
        {
            get { return "H4sIAAAAAAAEAOy9B2AcSZYlJi9tynt/SvVK1+B0oQiAYBMk2JBAEOzBiM3mkuwdaUcjKasqgcplVmVdZhZAzO2dvPfee++999577733ujudTif33/8/XGZkAWz2zkrayZ4hgKrIHz9+fB8/Iv7Hv/cffPx7vFuU6WVeN0W1/Oyj3fHOR2m+nFazYnnx2Ufr9nz74KPf4+g3Th6fzhbv0p807fbQjt5cNp99NG/b1aO7d5vpPF9kzXhRTOuqqc7b8bRa3M1m1d29nZ2Du7s7d3MC8RHBStPHr9bLtljk/Af9eVItp/mqXWflF9UsLxv9nL55zVDTF9kib1bZNP/so9OT8dOszcavf1H5UXpcFhmh8Dovz98Tn52HwOcj2xNjsViV+bs316ucO/zso5dV3Wblq6rMv1tnq1Ve++3pjZd1RR+219r8J7NynX+UAgDh1NZEw4/SZ8W7fPY8X160888+Os/Khlp8kb0zn9CvH6VfLQsiOb3U1gDwYl2W2aS0f9/1sbzrobkZ+5N6PfuS8MtamrP/9w/glFiivfbxrxaLfNl2UP698uvgA28Ur/Lz8NWzWdg3eu++36WB96rQ4WzZfrrvj0lpsPr00eu2qvPP8yVonM9eZm2b1yQdZ7Ocx6Is+Wj16e248uHdnT1w5d1suaxanrYe/h1sv2ryGr+956Tt7WyYM22+uePTRVaU79nr/Q/u9bv55Jvss8+d/S5f58vZK1I+1bLJv/DG/KQitZAt33sIyl/fbhfvS779nZ0PJuDL7CK/mbU3wzhrXq4nZdHMcwvoaxOjziE5Bgwp9vxNAW5+TzjPs6Yl01GcF98wMMjXe07Te3Lc47tO8W1Uh8+z62r9tbShvPl1lKF78/8DulCQpZ7n7z1jHyxXJ03zNTrebDtv1fHXUf73739or/8fljfq/0V2WVwwS0W0Y/NR+iov+dtmXqzEuRzjm99fJTB9VlcLOIXygn78+7/J6oucvn1T9b97Xa3r6dcVfAD6OmJvdP37Cv3tbMT/K0T+TdGWPwfs/7pcX/zwe6Uoqf16nsP7+uhf3xDc5Dmo94N3PtR3sG7IhwLqeTNfW5N9U+7M63l19bJq2udF037o6F6vF4usvv454Jj/X5oIYwO+no0wdiBmI4z9uC0mKkob7JVr0cHGfBHHx377vhi9yS7i2NAXv7/aVoeJ/bBnOd03H2Q3CczXMZv02texmvra/xeMZnbxNbzGjTJ0KyGmfr+G4fzwfv9/qomGndUbxK0r9H1B/FrixtT4GvKG976OwJn3/j8gcUB1+f4i9w2Eh8+o+ZCwf102vVXHXyc/uPvhcbjL2Nu+2Rzaj00e/H0B//9UiXy5ypdns7gake9+f0HQKRLv457l9r/7INstgL6OOpE3v45CcW/+f0Sl3IzqZhgy4K/q95XTrxEcDDKgcNfX476uIYtx5tfivtdFm7/O2xbE+Bos6L3+dfiw8/r/B5hRsaWB/exzUrzrn8x+9lcu/39lFCALt5IFs15FqYiK0ghfQxxCCF9HIvoQ/j8gFLdeSL5Z0X8ND+5HK7y3luIfrfB2Yfxohfdnl+PIUalVh3hBykm9ntlvbhen3FqLS47xA5R4AODr6PAegP8PqPBvZtXja69LfwPx//+X1qW/gV5/pCU+SEtQJvADVIR7++voh/Dt/w8oh1sl/G8E8TXk5MOdrB9l4v8/KZ4Y5QfIp/f61xHQzuv/H5DQbyJH9v/f1P3gkL9O4Pej1P3t6PT/Qa2DgPIDtI73+tfROp3X/z+gdb6JAPxN0XpicDvW2vtwEfwaTsE34LSfVMv26+VLvokM7jcR4Z01mvPBOwbU182Y2OTLhwLq5XC+ttL7ppI4r+fV1cuqaZ+TQH/o6F6vF4us/uEvOPzImnyQNfEWtz7AqPShfB3bEofy/wET814rhDeA+tHS3Y/E+EYxPm6aalowIM/L+f3FenYE+HQ5S2U93mvj1uo9z56+Jjqsy7ZYlcWUuv3so2/1hhoHZ5b3PXCKTAfgbg8gaZG8hqhmJXkeTVtnxbLtq5xiOS1WWTncd+eVqJ5y7kWIBChtu+h+8zRf0YoUYThMxg/t23bR0Zg30ebxXY8TbsEg6hY1m1nEtLotk/TndAhghE30u5sZ7+vzSXc8t5ktEzV8KJ90h76p75v7tl387PEJ5SJ/fyAwzCO2RYw/6MubpzIGK8Iat1BI7zEwUr3Ls9nvz/ZgCB2vTWxw8vX7jM8HGBmhGKebpOlrcX6k59vwnsnRfQDfR4j4YT3bDr4prhejijiX3shrReD0hHyGvOTw913fiuIVcpFskKyaNHUWuqvRelwRghCDEINgTOcNAERM+6+L3NzwMkle7F2W3xtexUzF3hVuvuFl4Y7Y60a6bgDgOdsxKN7XN4LSmZJgo4jSMmhyfSNEf1U9DjBc+b/FLG0C5i0Q3mbSNoHyFzNuw3ibYPkpyveYzk0gI3FqF7In7CGqxi9OvRYeplG3OdDiMcfZjsPKYU9xbXaVPQD4hjVBZ0S+/qKGtx2u000DA467gX2Me47g+w+65/p5IByeHzxu57VExjzg0gTI9p0aD1HRlRuG2ndjbqLU1xij78BERjno3wSYxjwcD1ernTcMNubTeCDUOtx6uCbGtebYfvf47mtO1OgHj+9Sk2m+atdZ+QUsdWO++IJiaZgD96Z+kr5eZVMo+u3Xmga6XQ7o4C6lgRYC4+404Juu82B7Ip1EE935Fkw+y58VddNSNiObZIjwT2aLXrPbOR+ms44P0p8roz3NC/jdeDljYDJ+/YtK66l03nf0e0ZDQgsenY7NF93+m/Tu62lWZnVvUYFfgH0/qcr1Ytn7uMtxw7DAYfgtBOU+vT0kXVr1wehHt4fx3XwSQuAPbv/+a/JtX+XNijxYmq4uOv1vbw/Z+C68kBOhunxxe3gmLvVBDcWqw1DsekreARV8cXt4djEkGKH58PZwwgykDyz85utBFK09BDXmOTPcux1B7Eq6lx/Ulh2121Udt1Isxh/5unol7lDdQq0MvThMYZNTCyk7lGm7CRItHsxjsOTz20M7aZo+KPvh7eH0tdz7argfcbXl6iEX8HY8zUH1+3N0/LWfXQ37pmjLDtvoR7eH8bpcX3QsEX9yewjsysStj/fF7eF9c7J+1qgBxLpL1wYFX70PTDVeAzbtfWAN2MefU+v4el5dvaya9jkF3x2+CL55D4jrxSJDGB8AMx/eHs6PNJzVcBynfl0Fh8zf++u36FuDiim76MqvfnT7yaEX8EsPinz4XnD6Os5+eHs4P2I/y34S+X9d/oslLm7BgPHXhmhrFhl8ig4tPGyGsuwxofv09pCe0ep/n53dp7eH9J6hLJm5VZm/61qeqm6zEmmejwZmybX4bk0zE6f9EI4/mZXrzlAdvN9fv42ie7eD763J8iPxtOL5peb2vq6AyvtfQ0SHXhyisLTviqn79PZz9c2Iu/T8Vd0RL+/jD59jTOI3MMfB4tjXnWh/Ce39Z3vj20Mk9l7qzlfnq9tPm770e+VdH9P7/L2hRVRY+M3tIf5INXUz2W4B8Ouybme59v259yYAQ6QP3xtIc3vf3n5Sf5Q5HxbJH2XO+1/cHt43lRv4f6MiS4dcXLLaNa9CDnm4J/V6Zht9M06uBfdhPu7PkXKWFNuH62YfztdRzTe8P8xL3mvx9OHX0svfXD7yR2sPXwfij/SCa/FzohcoWfbhSsEC+ToaYdPLQ9Pg3omkIr+WIvhRVvN9If5IdF2LnxPRBYk/XHYdlK8jvBvfHpoJ76VYXudrye83kyT6UU74RznhHym3ToufE+WGwPrDlZuD8nWU28a3h2bCeymWLPhayu2byTy8KdqywyP60e1h9P2S93VKTqplm8ezMt4Xt4f3zUVwZ40mhrJJl06drwZgRmFqUqcLz358e1gDeaOf06zR63l19bJq2ufE1h2+CL55D4jrxSKru9l+8+Ht4fzIPvz/2j54C0ofbiZ6wL6OtbgNkEGm7727YQHta5mQH63N/UgF/H9VBRw3TTUtGNFY/ur3hyvUDJHNaxDJPOGbiNqYdV0nA+T3f12t62nvFY/m3fciWaXffyCzBDrYnt8HqTdZfZG3t0VqyJv8/YdcymG8Ht+Nzo3XxswtvLusWOZ1t4llHv3E/t2YDzBthBlJVl6aD3ls83yR8ZiaVTbN4UHO8mdF3bSY/EnW5NLko5RwvyxmeU2q5Lpp84XljpOyIHZ1Db7IlsV53rRvqrf58rOP9nZ2Dj5Kj8sia6CFyvOP0neLckl/zNt29eju3YY7aMaLYlpXTXXejqfV4m42q+7Sqw/v7uzdzWeLu00zK/3J8eySdYrZuwxn8DEp0O5MmFl4lZ+Hr/bn7fHd7vv27f6rwOWzjybFRQFysKB8ni+hHfIZrTm0lAAhr3WWM+IfpS8ojwFX+LOPzrOy6SmObkdubVr6WV5m9XSekYL8Inv3PF9etHMQ+73hah5kA9D77w+U169vDbKt+3qzC7G/iG3I3b43dsHa9QYs93d23n/oRgGE3PCeQIJ17A8YqAlGBMSM/mgLsNB7wglN/TcITCz8BzCKbxY3agcJZr+OchgKg2/WDe7Nn13V4C+PbqTl+3OzXS4N4W4tsnd33hvYzerr/v33Bvr/A97sO1C348y4r3EzX8ZV1DfNlZoX+4anW1Jl3zDQIG2msNv8XaBwb2OkhgT+PdHpZMq+vv73UmRfH0jPEn1t6fqmzFGYFvv6I7MZsQ+a8v/Pqx+Kgb6O9okGYDcrH33tZ1n3ZBc3GpuQfrcFe6P++Rpg/3/AQ9zT12Ci7vKy6fYmLjLv/eyykVu0/ibcn2drs3B96xm5FdybI7jdr+H59deeb6DBzxNt+eUqXxLnfQ1elze/js50b/7s8/sHey+C7Fd1jyVvwTG3ngUv3/51pmJjuv7m+ei8/rM7Kf5KwHsTdBDcj2Ta4yaTEIotOd2OoUIIX4en+hB+dtlqMHH5nnB+lJf8UV7yfcF8U4Hg/3tVT9QshuuE7616b63OJA3xAdosAPB1lFkPwM+uLvuG8i7DedSv5/D/rCdPvx6kH0kNPu5JDQX3HyAy7u2vIy/h2z+7whJNwLw/jBtt/tcwzya/8g2D/RHD4+MewwP7D+B47/Wvw/Kd1392ef4bCWx/lA36eZMN+jmVS3jqHyCX3utfRy47r//syuU3EpTcYqHxa3B8LNH/9ST9R6uLmzggiCfzD1AA31RQ+aPVxf/Xa0gv//oBirIP5evoyziUn121uTH//L6wfpRe/v+iCFCoBOP5dfieXv39o4v30dbo5fc3dvp9hcPr6oOYNEDiPSANkfO4aappwVPl96CGselQ9XQ5S+H6SiuDwOu8PB/LB1+sy7ZYlcWUuiL/ujcaB0B7CGDYz0Iw3+qBoUnJa6iMrCSfomnrjCjQn8FiOS1WWemj3Gk0ONFRnrhrQXa/eZrTWh+UWGd0H9adhdphtpuG//iuN623mG3xpwbnWr/2Z8p8dPv5vhXDfEMzHRuPNuwS37mSHzDbt+asTb1ZoD97k/0lL0j//qzvh+bJNwY8T/LB7SdaOglAmI9+Via7Pxpt1iW+SX18wETrQD6sNwv0Z2+iYW3AlM3v/7pa19OucXSTRQ2DmeK/u3PdHcGXy6d5mbd5ejxFn6Ttsmaazfq2i2zObEPPPZVgP/tZYRSM7TYzN+QR3J5Noi4Jt3w/H+SHyypvsvoiH7YCt1Lg/79hllvP3zfgLLwPu2xwQn9WGEa8RiRu6I28VixOqln+rKib9mlGyZOs6SsYvEURkG2vjp1zQrsu3+vpPF9kFNFMKppm8WOtF9q3NiF84470wJsvYtDlu5uBC5f1QMvHMcAsTjeCZVXbg8qfxoDSFzfDFFvdAyofx6Dim5vBGvvdA2y+iIGW724G7oXwkR6Cb2PdeA1u7ksZyqRKBtnRNtjAldKmuMVMC6MNd9r5fphXb9+lt4Qb5bGNndnvb9OTv3YW57yNfbkGt+kMkjXcWfDtkGDevrNIbm0jf27sutfuNhhYExebwmH9o1/24Xs6PqSpi/dTr41H1oGEQMRBsGMwH/SMVCQH4L1kP+u6ByHytx2YMQADw4pHipHY18PQfLRhYLcixaYhmSF1huQHcJEhDcZ3AXK+kWDk5IMNwwn1P79jPvrgIfVClci4NoczAaqeVWU8+e8NQ+uImHnnG5qvnnO9cXAxB/z92epnYXgmeWjdQPvd47uigPQD+pNUGwH/ghzEsuFPyflcL5Gjlr+e5k1x4UA8JpjLnEMDB9S0OVueV8YF7mBkmnTSo1/kbUY58ey4bovzbNrS19O8adh74Ez0Zx+dLib57Gz55bpdrVsacr6YlNc+MeBFb+r/8d0ezo+/XOGv5psYAqFZIK3/5fLJuihnFu9nkaTuAAi457rIgrlssdhycW0hvaiWtwSk5Htqooo3+WJVErDmy+Xr7DIfxu1mGoYUe/y0yC7qbOFTUD4xxjijnr0uqAP/Ddcf/UnsOlu8O/p/AgAA//+K0xbCPMUAAA=="; }
        }
        
        /// <summary>
        /// Operations such as CreateTable, AddColumn and Sql are only queued here and run in call
        /// order after Up returns. The DatabaseExtension checks run immediately against the
        /// database as it stands before any of this migration's operations. Each guarded step
        /// therefore reflects the old schema, not the result of earlier queued steps.
        /// </summary>
        public override void Up()
        {
            // Each history table has its own identity key plus a copy of the source row's id and
            // fields, LastModified, LastModifiedUser and Operation_Value. None of them gets a
            // foreign key to its source table, so history rows stay when the source row is
            // deleted. Operation_Value is unbounded here and narrowed to 10 characters later by
            // ChangeColumnType.
            CreateTable(
                "CommentHistories",
                c => new
                    {
                        CommentHistoryId = c.Long(nullable: false, identity: true),
                        CommentId = c.Long(nullable: false),
                        UserName = c.String(nullable: false, maxLength: 20),
                        Email = c.String(nullable: false, maxLength: 50),
                        Web = c.String(maxLength: 50),
                        SendResponseMail = c.Boolean(nullable: false),
                        CommentHtml = c.String(nullable: false, maxLength: 4000),
                        PageId = c.Long(nullable: false),
                        IsPublished = c.Boolean(nullable: false),
                        Created = c.DateTime(nullable: false),
                        LastModified = c.DateTime(nullable: false),
                        LastModifiedUser = c.String(maxLength: 50),
                        Operation_Value = c.String(),
                    })
                .PrimaryKey(t => t.CommentHistoryId);
            
            // LayoutPath, CssPath and Name are created without a length and are cut to 100
            // characters later in Up.
            CreateTable(
                "LayoutHistories",
                c => new
                    {
                        LayoutHistoryId = c.Long(nullable: false, identity: true),
                        LayoutId = c.Long(nullable: false),
                        LayoutPath = c.String(nullable: false),
                        CssPath = c.String(nullable: false),
                        Name = c.String(nullable: false),
                        LastModified = c.DateTime(nullable: false),
                        LastModifiedUser = c.String(maxLength: 50),
                        Operation_Value = c.String(),
                    })
                .PrimaryKey(t => t.LayoutHistoryId);
            
            // Tag history keeps TagName and TagSlug at 50 characters, matching the lengths
            // declared here, and only Operation_Value is narrowed later.
            CreateTable(
                "TagHistories",
                c => new
                    {
                        TagHistoryId = c.Long(nullable: false, identity: true),
                        TagId = c.Long(nullable: false),
                        TagName = c.String(nullable: false, maxLength: 50),
                        TagSlug = c.String(nullable: false, maxLength: 50),
                        LastModified = c.DateTime(nullable: false),
                        LastModifiedUser = c.String(maxLength: 50),
                        Operation_Value = c.String(),
                    })
                .PrimaryKey(t => t.TagHistoryId);
            
            // Username and PortalRole_Value start unbounded and are narrowed later to 50 and 10
            // characters, the same lengths Up gives the matching Users columns.
            CreateTable(
                "UserHistories",
                c => new
                    {
                        UserHistoryId = c.Long(nullable: false, identity: true),
                        UserId = c.Long(nullable: false),
                        Username = c.String(nullable: false),
                        FullName = c.String(nullable: false, maxLength: 50),
                        Email = c.String(nullable: false, maxLength: 100),
                        PortalRole_Value = c.String(),
                        LastModified = c.DateTime(nullable: false),
                        LastModifiedUser = c.String(maxLength: 50),
                        Operation_Value = c.String(),
                    })
                .PrimaryKey(t => t.UserHistoryId);
            
            // ContentHtml and Summary use ntext and stay nullable; no later step touches them.
            // Title and Slug are widened or set to 500 characters later.
            CreateTable(
                "PageHistories",
                c => new
                    {
                        PageHistoryId = c.Long(nullable: false, identity: true),
                        PageId = c.Long(nullable: false),
                        Title = c.String(nullable: false, maxLength: 200),
                        Slug = c.String(nullable: false),
                        ContentHtml = c.String(storeType: "ntext"),
                        LayoutId = c.Long(nullable: false),
                        IsCommentable = c.Boolean(nullable: false),
                        IsPublish = c.Boolean(nullable: false),
                        Published = c.DateTime(nullable: false),
                        Created = c.DateTime(nullable: false),
                        ShowPostList = c.Boolean(nullable: false),
                        Summary = c.String(storeType: "ntext"),
                        LastModified = c.DateTime(nullable: false),
                        LastModifiedUser = c.String(maxLength: 50),
                        Operation_Value = c.String(),
                    })
                .PrimaryKey(t => t.PageHistoryId);
            
            // SettingKey and SettingValue are nullable here and are narrowed later to 50
            // characters, matching SiteSettings.
            CreateTable(
                "SiteSettingHistories",
                c => new
                    {
                        SiteSettingHistoryId = c.Long(nullable: false, identity: true),
                        SiteSettingId = c.Long(nullable: false),
                        SettingKey = c.String(),
                        SettingValue = c.String(),
                        LastModified = c.DateTime(nullable: false),
                        LastModifiedUser = c.String(maxLength: 50),
                        Operation_Value = c.String(),
                    })
                .PrimaryKey(t => t.SiteSettingHistoryId);
            
            // LastModified is non-nullable, so it carries a GetDate() default. SQL Server fills
            // existing rows with the current time when the column is added; without a default,
            // adding a NOT NULL column to a table that has rows fails. Pages and Comments get this
            // value overwritten from LastChanged further down.
            AddColumn("Comments", "LastModified", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
            AddColumn("Comments", "LastModifiedUser", c => c.String(maxLength: 50));
            AddColumn("Layouts", "LastModified", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
            AddColumn("Layouts", "LastModifiedUser", c => c.String(maxLength: 50));
            AddColumn("Pages", "LastModified", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
            AddColumn("Pages", "LastModifiedUser", c => c.String(maxLength: 50));
            AddColumn("Tags", "LastModified", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
            AddColumn("Tags", "LastModifiedUser", c => c.String(maxLength: 50));
            AddColumn("Users", "LastModified", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
            AddColumn("Users", "LastModifiedUser", c => c.String(maxLength: 50));
            AddColumn("SiteSettings", "LastModified", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
            AddColumn("SiteSettings", "LastModifiedUser", c => c.String(maxLength: 50));
            
            // The context exists only for the schema checks below. It is disposed at the end of
            // Up, after the last check, because the queued operations do not use it.
            var context = new ECModelContext();
            // Runs only when Users has no PortalValue column but does have a Value column. The
            // block moves Value into the new PortalRole_Value: add the column, copy every row,
            // then drop the old one. On a database where Value is missing, nothing here is queued.
            if (!DatabaseExtension.IsColumnExists(context, "Users", "PortalValue") && DatabaseExtension.IsColumnExists(context, "Users", "Value"))
            {
                AddColumn("Users", "PortalRole_Value", c => c.String(maxLength: 4000));
                Sql("UPDATE Users SET PortalRole_Value = Value");
                DropColumn("Users", "Value");
            }
            
            // These columns are first set to unbounded strings. ChangeColumnType narrows them
            // further down, truncating values to the new length.
            AlterColumn("Layouts", "CssPath", c => c.String(nullable: false));
            AlterColumn("Users", "Username", c => c.String(nullable: false));
            AlterColumn("Users", "PortalRole_Value", c => c.String());
            AlterColumn("OpenIds", "OpenIdUrl", c => c.String());
            AlterColumn("SiteSettings", "SettingKey", c => c.String());
            AlterColumn("SiteSettings", "SettingValue", c => c.String());
            
            // Copies each row's LastChanged through its nvarchar text form into LastModified,
            // replacing the GetDate() default given at the AddColumn step. If any row's text
            // cannot be read as a datetime, SQL Server fails the UPDATE. LastChanged is dropped
            // only after both copies.
            Sql("UPDATE Comments SET LastModified = CONVERT(datetime, CONVERT(nvarchar, LastChanged))");
            Sql("UPDATE Pages SET LastModified = CONVERT(datetime, CONVERT(nvarchar, LastChanged))");
            DropColumn("Comments", "LastChanged");
            DropColumn("Pages", "LastChanged");
            
            // Indexes, then foreign keys, then primary keys are dropped in this order. SQL Server
            // refuses to alter a column used by an index or key, and refuses to drop a primary key
            // that a foreign key still references. Each drop is guarded, so databases without a
            // given index are left alone.
            if (DatabaseExtension.IsIndexExists(context, "TagPages", "Page_PageId"))
                DropIndex("TagPages", new[] { "Page_PageId" });
            if (DatabaseExtension.IsIndexExists(context, "TagPages", "Tag_TagId"))
                DropIndex("TagPages", new[] { "Tag_TagId" });
            if (DatabaseExtension.IsIndexExists(context, "OpenIds", "UserId"))
                DropIndex("OpenIds", new[] { "UserId" });
            if (DatabaseExtension.IsIndexExists(context, "Pages", "LayoutId"))
                DropIndex("Pages", new[] { "LayoutId" });
            if (DatabaseExtension.IsIndexExists(context, "Comments", "PageId"))
                DropIndex("Comments", new[] { "PageId" });
            
            // Foreign keys are found by table and column, and GetForeignKeyName supplies the
            // constraint's actual name, which can differ between databases. Both the underscored
            // and the joined column spellings are checked because TagPages may have either.
            if (DatabaseExtension.IsForeignKeyExists(context, "TagPages", "Page_PageId"))
                DropForeignKey("TagPages", DatabaseExtension.GetForeignKeyName(context, "TagPages", "Page_PageId"));
            if (DatabaseExtension.IsForeignKeyExists(context, "TagPages", "Tag_TagId"))
                DropForeignKey("TagPages", DatabaseExtension.GetForeignKeyName(context, "TagPages", "Tag_TagId"));
            if (DatabaseExtension.IsForeignKeyExists(context, "OpenIds", "UserId"))
                DropForeignKey("OpenIds", DatabaseExtension.GetForeignKeyName(context, "OpenIds", "UserId"));
            if (DatabaseExtension.IsForeignKeyExists(context, "Pages", "LayoutId"))
                DropForeignKey("Pages", DatabaseExtension.GetForeignKeyName(context, "Pages", "LayoutId"));
            if (DatabaseExtension.IsForeignKeyExists(context, "Comments", "PageId"))
                DropForeignKey("Comments", DatabaseExtension.GetForeignKeyName(context, "Comments", "PageId"));
            if (DatabaseExtension.IsForeignKeyExists(context, "TagPages", "PagePageId"))
                DropForeignKey("TagPages", DatabaseExtension.GetForeignKeyName(context, "TagPages", "PagePageId"));
            if (DatabaseExtension.IsForeignKeyExists(context, "TagPages", "TagTagId"))
                DropForeignKey("TagPages", DatabaseExtension.GetForeignKeyName(context, "TagPages", "TagTagId"));
            
            // Every main table loses its primary key here. The key columns are altered further
            // down and the keys are then re-added with the default names that AddPrimaryKey
            // produces.
            if (DatabaseExtension.IsPrimaryKeyExists(context, "Comments"))
                DropPrimaryKey("Comments", DatabaseExtension.GetPrimaryKeyName(context, "Comments"));
            if (DatabaseExtension.IsPrimaryKeyExists(context, "SiteSettings"))
                DropPrimaryKey("SiteSettings", DatabaseExtension.GetPrimaryKeyName(context, "SiteSettings"));
            if (DatabaseExtension.IsPrimaryKeyExists(context, "OpenIds"))
                DropPrimaryKey("OpenIds", DatabaseExtension.GetPrimaryKeyName(context, "OpenIds"));
            if (DatabaseExtension.IsPrimaryKeyExists(context, "TagPages"))
                DropPrimaryKey("TagPages", DatabaseExtension.GetPrimaryKeyName(context, "TagPages"));
            if (DatabaseExtension.IsPrimaryKeyExists(context, "Tags"))
                DropPrimaryKey("Tags", DatabaseExtension.GetPrimaryKeyName(context, "Tags"));
            if (DatabaseExtension.IsPrimaryKeyExists(context, "Layouts"))
                DropPrimaryKey("Layouts", DatabaseExtension.GetPrimaryKeyName(context, "Layouts"));
            if (DatabaseExtension.IsPrimaryKeyExists(context, "Pages"))
                DropPrimaryKey("Pages", DatabaseExtension.GetPrimaryKeyName(context, "Pages"));
            if (DatabaseExtension.IsPrimaryKeyExists(context, "Users"))
                DropPrimaryKey("Users", DatabaseExtension.GetPrimaryKeyName(context, "Users"));
            
            // Renames TagTagId to Tag_TagId by add, copy and drop. The condition is read from the
            // old schema, so it is true only on databases that have TagTagId and lack Tag_TagId.
            // The next block does the same for PagePageId.
            if (DatabaseExtension.IsColumnExists(context, "TagPages", "TagTagId") && !DatabaseExtension.IsColumnExists(context, "TagPages", "Tag_TagId"))
            {
                AddColumn("TagPages", "Tag_TagId", c => c.Long(nullable: false));
                Sql("UPDATE TagPages SET Tag_TagId = TagTagId");
                DropColumn("TagPages", "TagTagId");
            }
            if (DatabaseExtension.IsColumnExists(context, "TagPages", "PagePageId") && !DatabaseExtension.IsColumnExists(context, "TagPages", "Page_PageId"))
            {
                AddColumn("TagPages", "Page_PageId", c => c.Long(nullable: false));
                Sql("UPDATE TagPages SET Page_PageId = PagePageId");
                DropColumn("TagPages", "PagePageId");
            }
            
            // Example: a 150-character CssPath keeps its first 100 characters. A value of 100
            // characters or fewer is unchanged.
            ChangeColumnType("Layouts", "CssPath", c => c.String(nullable: false, maxLength: 100), "Substring({0},1,100)");
            ChangeColumnType("Users", "Username", c => c.String(nullable: false, maxLength: 50), "Substring({0},1,50)");
            ChangeColumnType("Users", "PortalRole_Value", c => c.String(maxLength: 10), "Substring({0},1,10)");
            ChangeColumnType("OpenIds", "OpenIdUrl", c => c.String(maxLength: 500), "Substring({0},1,500)");
            ChangeColumnType("SiteSettings", "SettingKey", c => c.String(maxLength: 50), "Substring({0},1,50)");
            ChangeColumnType("SiteSettings", "SettingValue", c => c.String(maxLength: 50), "Substring({0},1,50)");
            // The history tables were queued earlier in this same Up, so they exist by the time
            // these run. Being new and empty, they have no rows to copy; only the column
            // definition changes.
            ChangeColumnType("CommentHistories", "Operation_Value", c => c.String(maxLength: 10), "Substring({0},1,10)");
            ChangeColumnType("LayoutHistories", "LayoutPath", c => c.String(nullable: false, maxLength: 100), "Substring({0},1,100)");
            ChangeColumnType("LayoutHistories", "CssPath", c => c.String(nullable: false, maxLength: 100), "Substring({0},1,100)");
            ChangeColumnType("LayoutHistories", "Name", c => c.String(nullable: false, maxLength: 100), "Substring({0},1,100)");
            ChangeColumnType("LayoutHistories", "Operation_Value", c => c.String(maxLength: 10), "Substring({0},1,10)");
            ChangeColumnType("TagHistories", "Operation_Value", c => c.String(maxLength: 10), "Substring({0},1,10)");
            ChangeColumnType("UserHistories", "Username", c => c.String(nullable: false, maxLength: 50), "Substring({0},1,50)");
            ChangeColumnType("UserHistories", "PortalRole_Value", c => c.String(maxLength: 10), "Substring({0},1,10)");
            ChangeColumnType("UserHistories", "Operation_Value", c => c.String(maxLength: 10), "Substring({0},1,10)");
            ChangeColumnType("PageHistories", "Title", c => c.String(nullable: false, maxLength: 500), "Substring({0},1,500)");
            ChangeColumnType("PageHistories", "Slug", c => c.String(nullable: false, maxLength: 500), "Substring({0},1,500)");
            ChangeColumnType("PageHistories", "Operation_Value", c => c.String(maxLength: 10), "Substring({0},1,10)");
            ChangeColumnType("SiteSettingHistories", "SettingKey", c => c.String(maxLength: 50), "Substring({0},1,50)");
            ChangeColumnType("SiteSettingHistories", "SettingValue", c => c.String(maxLength: 50), "Substring({0},1,50)");
            ChangeColumnType("SiteSettingHistories", "Operation_Value", c => c.String(maxLength: 10), "Substring({0},1,10)");
            
            // Primary key columns become non-null long identity columns, and foreign-key columns
            // become non-null long without identity. All of them were freed from indexes and keys
            // above.
            AlterColumn("Comments", "CommentId", c => c.Long(nullable: false, identity: true));
            AlterColumn("Comments", "PageId", c => c.Long(nullable: false));
            AlterColumn("Layouts", "LayoutId", c => c.Long(nullable: false, identity: true));
            AlterColumn("Pages", "PageId", c => c.Long(nullable: false, identity: true));
            AlterColumn("Pages", "LayoutId", c => c.Long(nullable: false));
            AlterColumn("SiteSettings", "SiteSettingId", c => c.Long(nullable: false, identity: true));
            AlterColumn("Tags", "TagId", c => c.Long(nullable: false, identity: true));
            AlterColumn("TagPages", "Tag_TagId", c => c.Long(nullable: false));
            AlterColumn("TagPages", "Page_PageId", c => c.Long(nullable: false));
            AlterColumn("OpenIds", "OpenIdId", c => c.Long(nullable: false, identity: true));
            AlterColumn("OpenIds", "UserId", c => c.Long(nullable: false));
            AlterColumn("Users", "UserId", c => c.Long(nullable: false, identity: true));
            
            // TagPages gets a composite key on (Tag_TagId, Page_PageId), so each tag is linked to
            // a page at most once. If the old data has a duplicate pair, adding the key fails.
            AddPrimaryKey("Comments", "CommentId");
            AddPrimaryKey("Layouts", "LayoutId");
            AddPrimaryKey("Pages", "PageId");
            AddPrimaryKey("SiteSettings", "SiteSettingId");
            AddPrimaryKey("Tags", "TagId");
            AddPrimaryKey("OpenIds", "OpenIdId");
            AddPrimaryKey("Users", "UserId");
            AddPrimaryKey("TagPages", new[] { "Tag_TagId", "Page_PageId" });
            
            // Each foreign key gets an index on its column, matching the indexes dropped above.
            // Only the two TagPages keys cascade, so deleting a Tag or Page also deletes its link
            // rows. Deleting a Page that still has Comments, or a Layout still used by Pages, is
            // refused.
            AddForeignKey("Comments", "PageId", "Pages", "PageId");
            CreateIndex("Comments", "PageId");
            AddForeignKey("Pages", "LayoutId", "Layouts", "LayoutId");
            CreateIndex("Pages", "LayoutId");
            AddForeignKey("OpenIds", "UserId", "Users", "UserId");
            CreateIndex("OpenIds", "UserId");
            AddForeignKey("TagPages", "Tag_TagId", "Tags", "TagId", cascadeDelete: true);
            CreateIndex("TagPages", "Tag_TagId");
            AddForeignKey("TagPages", "Page_PageId", "Pages", "PageId", cascadeDelete: true);
            CreateIndex("TagPages", "Page_PageId");
            context.Dispose();
        }
        
        /// <summary>
        /// Re-adds LastChanged, widens the narrowed columns to 4000 characters, then drops the
        /// added columns and history tables. Keys, indexes, foreign keys, the TagPages column
        /// renames and the Users Value to PortalRole_Value move are left as Up set them. No
        /// LastModified value is copied back.
        /// </summary>
        public override void Down()
        {
            AddColumn("Pages", "LastChanged", c => c.DateTime(nullable: false));
            AddColumn("Comments", "LastChanged", c => c.DateTime(nullable: false));
            AlterColumn("SiteSettings", "SettingValue", c => c.String(maxLength: 4000));
            AlterColumn("SiteSettings", "SettingKey", c => c.String(maxLength: 4000));
            AlterColumn("OpenIds", "OpenIdUrl", c => c.String(maxLength: 4000));
            AlterColumn("Users", "PortalRole_Value", c => c.String(maxLength: 4000));
            AlterColumn("Users", "Username", c => c.String(nullable: false, maxLength: 4000));
            AlterColumn("Layouts", "CssPath", c => c.String(nullable: false, maxLength: 4000));
            DropColumn("SiteSettings", "LastModifiedUser");
            DropColumn("SiteSettings", "LastModified");
            DropColumn("Users", "LastModifiedUser");
            DropColumn("Users", "LastModified");
            DropColumn("Tags", "LastModifiedUser");
            DropColumn("Tags", "LastModified");
            DropColumn("Pages", "LastModifiedUser");
            DropColumn("Pages", "LastModified");
            DropColumn("Layouts", "LastModifiedUser");
            DropColumn("Layouts", "LastModified");
            DropColumn("Comments", "LastModifiedUser");
            DropColumn("Comments", "LastModified");
            // The history tables have no foreign keys between them or to other tables, so they can
            // be dropped in any order.
            DropTable("SiteSettingHistories");
            DropTable("PageHistories");
            DropTable("UserHistories");
            DropTable("TagHistories");
            DropTable("LayoutHistories");
            DropTable("CommentHistories");
        }
        
        /// <summary>
        /// Replaces a column with a new definition under the same name, with no ALTER COLUMN, by
        /// copying through a temporary column named column plus "1". Any existing index or key on
        /// the column is lost with the drop, so callers clear those first. Table and column names
        /// go into the SQL text as given, so they must be plain identifiers. No column named with
        /// the "1" suffix may already exist. A null or empty trim copies values unchanged.
        /// </summary>
        private void ChangeColumnType(string table, string column, Func<ColumnBuilder, ColumnModel> columnAction, string trim = null)
        {
            // The temporary column uses the new definition, so the first copy already has to fit
            // the new length.
            AddColumn(table, column + "1", columnAction);
            // Example: for table Layouts, column CssPath and trim "Substring({0},1,100)", this
            // emits "UPDATE Layouts SET CssPath1 = Substring(CssPath,1,100)" (SQL counts from 1).
            // The trim is applied on both copies, so the value is cut to fit the new length before
            // it is written; the second cut leaves it as it is.
            Sql("UPDATE " + table + " SET " + column + "1 = " + (string.IsNullOrEmpty(trim) ? column : string.Format(trim, column)));
            // The original column can only be dropped after its values have been copied into the
            // temporary column.
            DropColumn(table, column);
            // Re-adding the column puts it at the end of the table's column order, not in its
            // original position.
            AddColumn(table, column, columnAction);
            // Copies the values back from the temporary column, applying the trim again. That
            // second trim has no effect because the values already fit.
            Sql("UPDATE " + table + " SET " + column + " = " + (string.IsNullOrEmpty(trim) ? column + "1" : string.Format(trim, column + "1")));
            // Dropping the temporary column last leaves the table with only the renewed column,
            // holding the trimmed values.
            DropColumn(table, column + "1");
        }
    }
}
