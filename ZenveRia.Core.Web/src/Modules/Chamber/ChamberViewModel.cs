/*
 * Carries one chamber's settings and display data for a page, extending the shared layout model.
 * Both constructors start with all seven inputs enabled, and the one taking a request context also
 * passes it to the base. The link address is worked out again from the link URL on each read.
 */
using System;
using System.Collections.Generic;
using ZenveRia.Core.Web.Modules.Shared;
using Nancy;

namespace ZenveRia.Core.Web.Modules.Chamber
{
	public class ChamberViewModel : LayoutViewModel
	{
		public ChamberViewModel()
		{
			Input1Enabled = true;
			Input2Enabled = true;
			Input3Enabled = true;
			Input4Enabled = true;
			Input5Enabled = true;
			Input6Enabled = true;
			Input7Enabled = true;
		}

		/// <summary>
		/// Enables the same seven inputs as the parameterless constructor, so keep both lists in
		/// step when an input is added or removed.
		/// </summary>
		public ChamberViewModel(NancyContext context) : base(context)
		{
			Input1Enabled = true;
			Input2Enabled = true;
			Input3Enabled = true;
			Input4Enabled = true;
			Input5Enabled = true;
			Input6Enabled = true;
			Input7Enabled = true;
		}

		public string Id { get; set; }

		public string Name { get; set; }

		public string CustomerName { get; set; }

		public bool Locked { get; set; }

		public int RecordingResolution { get; set; }

		public List<int> RecordingResolutions { get; set; }

		public string LinkUrl { get; set; }

		public string ChamberLinkUrl { get; set; }

		public string LinkIpAddress
		{
			get
			{
				var uri = new Uri(LinkUrl);
				return uri.Scheme + "://" + uri.Host;
			}
		}

		public List<string> Inputs { get; set; }

		public bool Input1Enabled { get; set; }

		public bool Input2Enabled { get; set; }

		public bool Input3Enabled { get; set; }

		public bool Input4Enabled { get; set; }

		public bool Input5Enabled { get; set; }

		public bool Input6Enabled { get; set; }

		public bool Input7Enabled { get; set; }

		public string Input1 { get; set; }

		public string Input2 { get; set; }

		public string Input3 { get; set; }

		public string Input4 { get; set; }

		public string Input5 { get; set; }

		public string Input6 { get; set; }

		public string Input7 { get; set; }

		public string Units1 { get; set; }

		public string Units2 { get; set; }

		public string Units3 { get; set; }

		public string Units4 { get; set; }

		public string Units5 { get; set; }

		public string Units6 { get; set; }

		public string Units7 { get; set; }

		public string LightTags { get; set; }

		public string EventTags { get; set; }

		public string AlarmTags { get; set; }

		public DateTime ExpirationDate { get; set; }

		// is the currently logged in users an SiteAdmin role
		public bool IsUserSiteAdmin { get; set; }

		public bool IsCustomer { get; set; }
	}
}
