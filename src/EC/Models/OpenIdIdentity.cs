/*
 * Identity for a signed-in user, carrying a name and UserInfo. It always reports itself as
 * authenticated and gives a fixed authentication type.
 */
using System.Web;
using System.Security.Principal;

namespace EC.Models {
    public class OpenIdIdentity : IIdentity {
        public OpenIdIdentity(string name, UserInfo userInfo) {
            this.Name = name;
            this.UserInfo = userInfo;
        }

        public string AuthenticationType {
            get { return "ECnet"; }
        }

        public bool IsAuthenticated {
            get { return true; }
        }

        public string Name { get; private set; }
        public UserInfo UserInfo { get; private set; }
    }
}
