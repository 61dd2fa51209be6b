/*
 * Roles an account can hold, supplied when a user is created.
 */
namespace EC.Models {
    public enum PortalRole {
        User,
        Editor,
        Admin
    }
}
