/*
 * Links an OpenID URL of up to 500 characters to a user.
 */
using System.ComponentModel.DataAnnotations;

namespace EC.Models
{
    public class OpenId
    {
        public long OpenIdId { get; set; }

        public long UserId { get; set; }

        [StringLength(500)]
        public string OpenIdUrl { get; set; }

        public virtual User User { get; set; }
    }
}
