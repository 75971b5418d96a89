/*
 * Gives the user list view the layout model plus a flag that controls adding users.
 */
using ZenveRia.Core.Web.Modules.Shared;

using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;


using Nancy.ViewEngines;
using Nancy.ViewEngines.Razor;

namespace ZenveRia.Core.Web.Modules.User
{
    public class UserIndexViewModel : LayoutViewModel
    {

        public UserIndexViewModel()
		{
			
		}

		public UserIndexViewModel(NancyContext context) : base(context)
		{
			
        }
        
        /// <summary>
        /// Both constructors leave this false until a caller sets it.
        /// </summary>
        public bool CanAddUser { get; set; }
    }
}
