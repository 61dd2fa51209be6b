using System.Web;
using EC.Data.Sql;

namespace EC.Data.Infrastructure
{
    public static class ConfigurationProvider
    {
        /// <summary>
        /// Drops the cached site settings, so the next read comes from the database.
        /// </summary>
        public static void DestoryCacheDependency()
        {
            HttpRuntime.Cache.Remove(SiteSettingRepository.CacheKey);
        }
    }
}
