using System;
using System.ComponentModel.DataAnnotations;
namespace EC.Models
{
    /// <summary>
    /// Encapsulates history of a dictionary SiteSetting. Used for querying all versions
    /// of a SiteSetting record (in for example an auditing scenario).
    /// </summary>
    public class SiteSettingHistory
    {

        public SiteSettingHistory() { }


        public Int64 SiteSettingHistoryId { get; set; }

        /// <summary>
        /// Many history rows can share one SiteSettingId; each version gets its own
        /// SiteSettingHistoryId.
        /// </summary>
        public Int64 SiteSettingId { get; set; }

        /// <summary>
        /// The key is marked not editable, and strings longer than 50 characters fail validation.
        /// </summary>
        [StringLength(50)]
        [Editable(false)]
        public String SettingKey { get; set; }

        [StringLength(50)]
        public String SettingValue { get; set; }

        public DateTime LastModified { get; set; }

        [StringLength(50)]
        public String LastModifiedUser { get; set; }


        public CrudOperationWrapper Operation { get; set; }

    }
}
