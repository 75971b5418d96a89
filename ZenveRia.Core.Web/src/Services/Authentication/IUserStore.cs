/*
 * Contract for finding, checking and changing users. In UserStore, the Find methods and
 * ValidateUser return null when nothing matches.
 */
using System.Collections.Generic;
using Nancy.Security;

namespace ZenveRia.Core.Web.Services.Authentication
{
    public interface IUserStore
    {
        IEnumerable<UserIdentity> Users { get; }

        UserIdentity FindByUserName(string userName);

        UserIdentity FindById(string userId);

        UserIdentity FindByEmail(string emailAddress);

        IUserIdentity ValidateUser(string userName, string password);

        void AddUser(UserIdentity user);

        void UpdateUser(UserIdentity user);

        void DeleteUser(UserIdentity user);
    }
}
