// Stand-in for Microsoft.Web.Optimization (not served here). RegisterTemplateBundles only records
// the default script and style bundles of the site's folders; nothing in the site links to or
// serves them, and nothing here serves them.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public static class BundleTable
    {
        public static readonly BundleCollection Bundles = new BundleCollection();
    }

    public class Bundle
    {
        public Bundle(string path, string directory, string searchPattern)
        {
            Path = path;
            Directory = directory;
            SearchPattern = searchPattern;
        }

        public string Path { get; private set; }
        public string Directory { get; private set; }
        public string SearchPattern { get; private set; }

    }

    public class BundleCollection : List<Bundle>
    {
        public void RegisterTemplateBundles()
        {
            Add(new Bundle("~/Scripts/js", "~/Scripts", "*.js"));
            Add(new Bundle("~/Content/css", "~/Content", "*.css"));
        }
    }
}
