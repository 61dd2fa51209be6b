using EC.Data.Sql.Base;
using EC.Data.Repositories;
using EC.Models;

namespace EC.Data.Sql
{
    /// <summary>
    /// Repository to handle users.
    /// </summary>
    public class UserRepository : RepositoryWithHistory<User, UserHistory>, IUserRepository
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserRepository"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public UserRepository(ECModelContext context) : base(context)
        {
        }
    }
}
