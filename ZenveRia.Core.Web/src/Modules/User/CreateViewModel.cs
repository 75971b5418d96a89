/*
 * Backs the user-creation form. The context constructor sets every text field to empty and starts
 * with empty customer and role lists, so the view can render a blank form. Code elsewhere then
 * fills in the select options and sets the admin flag before the view is shown.
 */
using System.Collections.Generic;

using ZenveRia.Core.Web.Modules.Shared;

using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;


using Nancy.ViewEngines;
using Nancy.ViewEngines.Razor;
using Nancy.ViewEngines.Razor.HtmlHelpers;


namespace ZenveRia.Core.Web.Modules.User
{
    public class CreateViewModel : LayoutViewModel
    {

        /// <summary>
        /// Used without a context, the model keeps every string and both lists null and the admin
        /// flag false.
        /// </summary>
        public CreateViewModel()
		{
			
		}

		public CreateViewModel(NancyContext context) : base(context)
		{
            // This starts as true because the constructor never checks the current user's roles,
            // so whatever builds the model must set it.
            HasSiteAdminRole = true;
            RoleName = string.Empty;
			UserName = string.Empty;
            Password = string.Empty;
            ConfirmPassword = string.Empty;
            EmailAddress = string.Empty;
            CustomerId = string.Empty;
            FirstName = string.Empty;
            LastName = string.Empty;
            ErrorMessage = string.Empty;
            
            // These lists start empty rather than null, so a view can loop over the options before
            // any are added.
            Customers = new List<SelectListItem>();
            Roles = new List<SelectListItem>();
        }

        public bool HasSiteAdminRole { get; set; }

		public List<SelectListItem> Customers { get; set; }
        public List<SelectListItem> Roles { get; set; }
        public string RoleName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
        public string EmailAddress { get; set; }
        public string CustomerId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ErrorMessage { get; set; }
    }
}
