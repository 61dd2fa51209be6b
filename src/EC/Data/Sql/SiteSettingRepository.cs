/*
 * Serves site settings by key from a list of all settings, cached in HttpRuntime.Cache with a
 * 60-second absolute expiry, so a stored change may take up to a minute to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EC.Data.Sql.Base;
using EC.Models;
using System.Web;

namespace EC.Data.Sql
{
    public class SiteSettingRepository : RepositoryWithHistory<SiteSetting, SiteSettingHistory>, ISiteSettingRepository
    {
        internal const string CacheKey = "#ecBlog#SiteSettingKeys#";

        private static readonly object CacheLockObject = new object();

        public SiteSettingRepository(ECModelContext context)
            : base(context)
        {
        }

        public string this[SiteSettingKey siteSettingKey]
        {
            get
            {
                var cacheValue = HttpRuntime.Cache[CacheKey] as List<SiteSetting>;
                if (cacheValue == null)
                {
                    // Double-checked lock: the cache is read again inside the lock so that only
                    // one thread reloads from the database once the entry has expired.
                    lock (CacheLockObject)
                    {
                        cacheValue = HttpRuntime.Cache[CacheKey] as List<SiteSetting>;
                        if (cacheValue == null)
                        {
                            cacheValue = Get().ToList();
                            HttpRuntime.Cache.Insert(CacheKey, cacheValue, null, DateTime.Now.AddSeconds(60), TimeSpan.Zero);
                        }
                    }
                }
                var key = Enum.GetName(typeof(SiteSettingKey), siteSettingKey);
                // A key with no row gives null.
                var selector = (from c in cacheValue where c.SettingKey == key select c.SettingValue).FirstOrDefault();
                
                return selector;
            }
        }

    }
}
