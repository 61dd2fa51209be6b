/*
 * One named site setting, with who changed it last and when.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace EC.Models
{
    public class SiteSetting
    {
        public long SiteSettingId { get; set; }

        /// <summary>
        /// Editable(false) marks the key read-only in generated edit forms, while SettingValue
        /// stays editable.
        /// </summary>
        [StringLength(50)]
        [Editable(false)]
        public string SettingKey { get; set; }

        [StringLength(50)]
        public string SettingValue { get; set; }

        [ScaffoldColumn(false)]
        public DateTime LastModified { get; set; }

        [ScaffoldColumn(false)]
        [StringLength(50)]
        public string LastModifiedUser { get; set; }
    }
}
