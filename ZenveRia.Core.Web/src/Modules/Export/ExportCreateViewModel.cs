/*
 * Holds the form data for creating an export: user, description, chosen chamber, date range and a
 * token string. It also builds a chamber dropdown from the chambers passed in. Both context
 * constructors default the range to the year ending today.
 */
using System;
using Nancy.ViewEngines.Razor.HtmlHelpers;
using System.Collections.Generic;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Modules.Shared;
using Nancy;

namespace ZenveRia.Core.Web.Modules.Export
{
	public class ExportCreateViewModel : LayoutViewModel
	{
		/// <summary>
		/// Leaves Chambers null and both dates at DateTime.MinValue.
		/// </summary>
		public ExportCreateViewModel() {}
		public ExportCreateViewModel(NancyContext context) : base (context) {
			// Date drops the time of day, so both bounds fall at midnight.
			this.EndDate = System.DateTime.Now.Date;
			this.StartDate = this.EndDate.AddYears (-1);
		}

		public ExportCreateViewModel(NancyContext context, IEnumerable<Data.Chamber> chambers) : base(context) {
			this.EndDate = System.DateTime.Now.Date;
			this.StartDate = this.EndDate.AddYears (-1);
			// Adds one item per chamber, in enumeration order, with the Id as text for its value.
			this.Chambers = new List<SelectListItem> ();
			foreach(var chamber in chambers)
			{
				if (this.ChamberId == chamber.Id.ToString ()) {
					this.Chambers.Add (new SelectListItem (chamber.Name, chamber.Id.ToString(), true));
				} else {
					this.Chambers.Add (new SelectListItem (chamber.Name, chamber.Id.ToString(), false));
				}
			}
		}
		public string UserId {
			get;
			set;
		}
		public string Description {
			get;
			set;
		}
		public string ChamberId {
			get;
			set;
		}
		public DateTime StartDate {
			get;
			set;
		}
		public DateTime EndDate {
			get;
			set;
		}

		public List<SelectListItem> Chambers { get; set; }

		public string NCSRF {
			get;
			set;
		}
	}
}
