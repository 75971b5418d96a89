/*
 * Carries a customer's id, name and data service address to a Razor view, along with the shared
 * layout model that the Nancy request context builds.
 */
using System;

using ZenveRia.Core.Web.Modules.Shared;

using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Nancy.Authentication.Forms;


using Nancy.ViewEngines;
using Nancy.ViewEngines.Razor;

namespace ZenveRia.Core.Web.Modules.Customer
{
    public class CustomerViewModel : LayoutViewModel
    {

        /// <summary>
        /// This constructor leaves all three strings null, and only the context overload passes the
        /// request to the layout base.
        /// </summary>
        public CustomerViewModel()
		{
			
		}

		public CustomerViewModel(NancyContext context) : base(context)
		{
			
		}

        public String Id { get; set; }
        public String CustomerName { get; set; }
        public String DataServiceAddress { get; set; }
    }
}
