// Stand-in for Microsoft SQL Server Compact 4.0's provider manifest. It is System.Data.SQLite.EF6's manifest
// (same types and functions) plus SQL CE's "ntext" store type, which the app's models and migrations name.
namespace System.Data.SqlServerCe
{
    using System.Data.Entity.Core.Common;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.SQLite.EF6;
    using System.IO;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// EDM types map to SQLite's store types rather than SQL Server Compact's, because both
    /// directions go through SQLite's manifest. The one exception is ntext, which reads back as an
    /// unbounded, non-fixed-length Unicode string.
    /// </summary>
    internal sealed class SqlCeProviderManifest : DbXmlEnabledProviderManifest
    {
        private const string NText =
            "<Type Name=\"ntext\" PrimitiveTypeKind=\"String\"><FacetDescriptions>" +
            "<MaxLength DefaultValue=\"2147483647\" Constant=\"true\" />" +
            "<Unicode DefaultValue=\"true\" Constant=\"true\" /><FixedLength DefaultValue=\"false\" Constant=\"true\" />" +
            "</FacetDescriptions></Type>";

        private readonly DbProviderManifest sqlite;

        public SqlCeProviderManifest(DbProviderManifest sqlite)
            : base(Read())
        {
            this.sqlite = sqlite;
        }

        private static XmlReader Read()
        {
            string xml;
            using (var stream = typeof(SQLiteProviderFactory).Assembly.GetManifestResourceStream("System.Data.SQLite.SQLiteProviderServices.ProviderManifest.xml"))
            using (var reader = new StreamReader(stream))
                xml = reader.ReadToEnd();
            xml = xml.Replace("<Type Name=\"uniqueidentifier\"", NText + "<Type Name=\"uniqueidentifier\"");
            return XmlReader.Create(new StringReader(xml));
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            if (storeType.EdmType.Name == "ntext")
                return TypeUsage.CreateStringTypeUsage(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.String), true, false);
            return sqlite.GetEdmType(storeType);
        }

        /// <summary>SQLite's choice of store type, as this manifest's own type of that name.</summary>
        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var chosen = sqlite.GetStoreType(edmType);
            var own = GetStoreTypes().First(t => t.Name == chosen.EdmType.Name);
            return TypeUsage.Create(own, chosen.Facets);
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            return sqlite.GetInformation(informationType);
        }
    }
}
