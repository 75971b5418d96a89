/*
 * Builds a chamber-users page model. Each IUser in the given sequence is copied into a plain User
 * that holds the user name, first and last name and email. The base LayoutViewModel builds the
 * menu from the context. Id, Name, CustomerName and LinkUrl are left for the caller to set after
 * construction.
 */
using System.Collections.Generic;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Modules.Shared;
using Nancy;

namespace ZenveRia.Core.Web.Modules.Chamber
{
    public class ChamberUsersViewModel : LayoutViewModel
    {
        public class User
        {
            public string UserName { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string EmailAddress { get; set; }
        }

        public ChamberUsersViewModel(NancyContext context, IEnumerable<IUser> listUsers=null)
            : base(context)
        {
            // A null sequence leaves UserList empty rather than null, so views can iterate it
            // without checks.
            UserList = new List<User>();
            if (listUsers != null)
            {
                foreach (var user in listUsers)
                {
                    UserList.Add(new User { UserName = user.UserName, FirstName = user.FirstName, LastName = user.LastName, EmailAddress = user.EmailAddress });
                }
            }
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string CustomerName { get; set; }
        public string LinkUrl { get; set; }
        public List<User> UserList { get; private set; }
    }
}
