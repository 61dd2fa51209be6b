/*
 * Holds log-on form input. User name and password are required; OpenId and RememberMe are
 * optional. Labels come from ModelLocalization.
 */
using System.ComponentModel.DataAnnotations;
using EC.Properties;

namespace EC.ViewModels
{
    public class LogOnViewModel
    {
        [Display(Name = "LogOnViewModel_OpenID", ResourceType = typeof(ModelLocalization))]
        public string OpenId { get; set; }

        [Required]
        [Display(Name = "LogOnViewModel_User_name", ResourceType = typeof(ModelLocalization))]
        public string UserName { get; set; }

        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "LogOnViewModel_Password", ResourceType = typeof(ModelLocalization))]
        public string Password { get; set; }

        [Display(Name = "LogOnViewModel_Remember_me", ResourceType = typeof(ModelLocalization))]
        public bool RememberMe { get; set; }
    }
}
