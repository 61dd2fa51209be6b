using System.ComponentModel.Composition;
using System.Linq;
using System.Data.Entity;
using System.Data;
using System.Linq.Expressions;
using CALNERO.Models;

namespace CALNERO.Data.SqlCe.Repositories {
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IUserRepository))]

    public class UserRepository : BaseRepository, IUserRepository {
        [ImportingConstructor]
        public UserRepository(IUnitOfWork unitOfWork) : base(unitOfWork) {}

        /// <summary>
        /// A more advanved method that allows you to specify which entities you want to be eagerly laoded from the database
        /// so that you can avoid extra calls to the database.
        /// </summary>
        /// <param name="includeProperties"></param>
        /// <returns></returns>
        public IQueryable<User> Query(params Expression<System.Func<User, object>>[] includeProperties) {
            IQueryable<User> query = GetDbSet<User>();
            //Apply eager loading
            foreach (Expression<System.Func<User, object>> navigationProperty in includeProperties) query = query.Include(navigationProperty);
            return query;
        }


        //Query/Getter methdos
        public User GetUser(int id) { return this.GetDbSet<User>().First(C => C.UserId == id); }
        public User GetUser(string identifier) {
            // Looks the user up through its OpenId row; returns null when no row carries this
            // identifier.
            User user = this.GetDbSet<OpenId>().Where(o => o.OpenIdUrl == identifier).Select(c => c.User).FirstOrDefault();
            return user;
        }

        public void AddOpenId(OpenId openid) { this.GetDbSet<OpenId>().Add(openid); UnitOfWork.SaveChanges(); }

        // Update Methods
        public void UpdateUser(User user) {
            GetDbSet<User>().Attach(user);
            SetEntityState(user, EntityState.Modified);
            UnitOfWork.SaveChanges();
        }
        public void AddOpenId(User user, OpenId openId) {
            // Reference and foreign key are both set so they agree when the OpenId is saved.
            openId.User = user;
            openId.UserId = user.UserId;
            this.AddOpenId(openId);
        }
        public void RemoveOpenId(string identifier) {
            // Deletes only while the user who has this identifier has more than one OpenId; at one
            // (or an unknown identifier) it throws and nothing is removed.
            if(this.GetDbSet<OpenId>().Count(o => o.User.OpenIds.Any(i => i.OpenIdUrl == identifier)) > 1) {
                var openid = GetDbSet<OpenId>().First(o => o.OpenIdUrl == identifier);
                base.GetDbSet<OpenId>().Remove(openid); UnitOfWork.SaveChanges();
            } else throw new System.Exception(Properties.ModelLocalization.UserRepository_RemoveOpenId_Cannot_delete_the_last_OpenID_identifier__Every_user_account_has_to_be_associated_with_at_least_on_OpenID_);
        }
        public void RemoveUser(User user) {
            // Cascade delete is off in the model, so the user's OpenId rows are removed first.
            foreach(var openId in GetDbSet<OpenId>().Where(o => o.UserId == user.UserId).ToList()) GetDbSet<OpenId>().Remove(openId);
            GetDbSet<User>().Remove(user);
            UnitOfWork.SaveChanges();
        }
        public void RemoveUser(int id) {
            User user = GetUser(id);
            RemoveUser(user);
        }

        public void CreateUser(User user) {
            GetDbSet<User>().Add(user);
            UnitOfWork.SaveChanges();
        }

        public OpenId GetOpenId(string identifier) {
            return this.GetDbSet<OpenId>().Where(o => o.OpenIdUrl == identifier).FirstOrDefault();
        }
    }
}
