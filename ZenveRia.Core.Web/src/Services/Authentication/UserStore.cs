/*
 * Every lookup reads the whole user list from the data store afresh, wraps each record in a
 * UserIdentity and scans it ignoring case, so nothing is cached. Writes go straight to the data
 * store. Sign-in goes through ValidateUser. On each later request, GetUserFromIdentifier asks the
 * data store for the user id behind the session id, then finds that user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Security;
using PasswordHashTool;
using ZenveRia.Core.Data;

namespace ZenveRia.Core.Web.Services.Authentication
{
    /// <summary>
    /// The users kept in the data store, and the forms authentication's mapping from a session id to its user.
    /// </summary>
    public class UserStore : IUserStore, IUserMapper
    {
        private readonly IDataStore db;

        public UserStore(IDataStore db)
        {
            this.db = db;
        }

        public IEnumerable<UserIdentity> Users
        {
            // Rebuilt on each access, so every Find call copies all N stored users before
            // searching.
            get { return db.GetUsers().Select(u => new UserIdentity(u)).ToList(); }
        }

        public UserIdentity FindByUserName(string userName)
        {
            return Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
        }

        public UserIdentity FindById(string userId)
        {
            return Users.FirstOrDefault(u => string.Equals(u.UserId.ToString(), userId, StringComparison.OrdinalIgnoreCase));
        }

        public UserIdentity FindByEmail(string emailAddress)
        {
            return Users.FirstOrDefault(u => string.Equals(u.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
        }

        public IUserIdentity ValidateUser(string userName, string password)
        {
            var user = FindByUserName(userName);
            // A null password is checked as an empty one; an unknown user name and a wrong
            // password both give null.
            return user != null && PasswordHashManager.ValidatePassword(password ?? string.Empty, user.Password) ? user : null;
        }

        public void AddUser(UserIdentity user)
        {
            db.AddUser(user);
        }

        public void UpdateUser(UserIdentity user)
        {
            db.UpdateUser(user);
        }

        public void DeleteUser(UserIdentity user)
        {
            db.DeleteUser(user);
        }

        public IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            Guid? userId = db.GetUserForSession(identifier);
            // A session the store doesn't know, or whose user is no longer listed, gives null.
            return userId.HasValue ? FindById(userId.ToString()) : null;
        }
    }
}
