/*
 * Database engines to choose from; their display names come from the ModelLocalization resources.
 */
using System.Web;
using EC.Properties;
using System.ComponentModel.DataAnnotations;

namespace EC.Models {
    public enum DataSource {
        [Display(Name = "SqlCe", ResourceType = typeof(ModelLocalization))] SqlCe,
        [Display(Name = "SqlServer", ResourceType = typeof(ModelLocalization))] SqlServer
    }
}
