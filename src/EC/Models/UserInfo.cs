/*
 * A flat user summary that round-trips through a semicolon-separated string. ToString joins five
 * fields in a fixed order, and FromString splits them back in that same order. FromUser copies the
 * fields from a User and turns the numeric role into its PortalRole name.
 */
using System;

namespace EC.Models
{
    public class UserInfo
    {
        public long UserId { get; set; }

        public string Username { get; set; }

        public string Email { get; set; }

        public string FullName { get; set; }

        public string Role { get; set; }

        public static UserInfo FromUser(User user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // Enum.GetName returns null when the number matches no PortalRole member, so Role can
            // be null.
            return new UserInfo
            {
                UserId = user.UserId,
                Username = user.Username,
                Email = user.Email,
                FullName = user.FullName,
                Role = Enum.GetName(typeof(PortalRole), (PortalRole)user.PortalRole)
            };
        }

        public static UserInfo FromString(string user)
        {
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }

            var split = user.Split(';');

            // A field that contains ';' shifts the count. A full name of "A; B" gives six parts,
            // and the string is rejected.
            if (split.Length != 5)
            {
                throw new ArgumentException("This string is not a serialized UserInfo class.");
            }

            // Int64.Parse throws FormatException if the first part is not a whole number.
            return new UserInfo
            {
                UserId = Int64.Parse(split[0]),
                Username = split[1],
                Email = split[2],
                FullName = split[3],
                Role = split[4]
            };
        }

        public override string ToString()
        {
            // UserId 7 with fields a, b, c and role r gives "7;a;b;c;r". A null field becomes an
            // empty part.
            string serialized = string.Concat(UserId, ";", Username, ";", Email, ";", FullName, ";", Role);
            return serialized;
        }
    }
}
