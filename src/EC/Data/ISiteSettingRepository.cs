/*
 * Site setting repository that also reads a setting's value by key.
 */
using EC.Data.Base;
using EC.Models;

namespace EC.Data {
    public interface ISiteSettingRepository : IRepository<SiteSetting> {
        string this[SiteSettingKey siteSettingKey] { get; }        
    }
}
