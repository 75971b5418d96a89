/*
 * Backs the user-edit form. It holds the user's identity fields, the selected role and customer,
 * and the option lists that fill the dropdowns. The context constructor gives every field an empty
 * but non-null starting value.
 */
using System;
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
    public class EditViewModel : LayoutViewModel
    {

        /// <summary>
        /// Without a context, the strings and lists stay null and the admin flag stays false.
        /// </summary>
        public EditViewModel()
		{
			
		}

		public EditViewModel(NancyContext context) : base(context)
		{
            // This starts as true without checking any roles, so the caller decides the final
            // value.
            HasSiteAdminRole = true;
            Id = string.Empty;
			CustomerId = string.Empty;
			UserName = string.Empty;
            EmailAddress = string.Empty;
            FirstName = string.Empty;
            LastName = string.Empty;
            Role = string.Empty;

            // The lists start empty so the dropdowns render even when no options are loaded.
            Roles = new List<SelectListItem>();
            Customers = new List<SelectListItem>();
        }

        public bool HasSiteAdminRole { get; set; }

        public String Id { get; set; }
        public string CustomerId { get; set; }
        public string UserName { get; set; }
        public string EmailAddress { get; set; }
		public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Role { get; set; }
        public List<SelectListItem> Customers { get; set; }
        public List<SelectListItem> Roles { get; set; }
    }
}
