/*
 * Serves the authenticated home area of the site: the dashboard page, the support page, an
 * admin-only settings page that reads and writes the data service address, and a JSON feed of the
 * current user's chambers for a table. Every route works through the injected IDataStore. The
 * index and data routes also resolve the logged-in user through IUserStore to find their customer
 * or chambers. Page models derive from LayoutViewModel, so each rendered page gets the
 * role-dependent menu.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Security;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;

using ZenveRia.Core.Data;
using static ZenveRia.Core.Web.Configuration.Settings;
using ZenveRia.Core.Web.Modules.Shared;
using ZenveRia.Core.Web.Services.Authentication;

using Nancy.Helpers;
using Newtonsoft.Json;

namespace ZenveRia.Core.Web.Modules.Home
{
    /// <summary>
    /// Settings form model. The parameterless constructor leaves PageMenuViewModel null, and the
    /// POST route binds the posted form into this type.
    /// </summary>
    public class SettingsViewModel : LayoutViewModel
    {
        public SettingsViewModel(NancyContext context)
            : base(context)
        {
        }

        public SettingsViewModel()
        {
        }

        public string DataServiceAddress { get; set; }
    }

    /// <summary>
    /// Support page model that carries the configured software version.
    /// </summary>
    public class SupportViewModel : LayoutViewModel
    {
        public SupportViewModel(NancyContext context)
            : base(context)
        {
        }

        public SupportViewModel()
        {
        }

        public string SoftwareVersion { get; set; }
    }

    /// <summary>
    /// Module registers the necessary routes for the Home part of the website.
    /// </summary>
    public class HomeModule : NancyModule
	{
        /// <summary>
        /// Data store used by the routes for customers, chambers and the data service address.
        /// </summary>
        private readonly IDataStore db;
        private readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructors register all necessary routes for this module and configures the
        /// dependency injection. 
        /// Parameterless constructors are not allowed for modules and should be avoided for 
        /// controllers.
        /// </summary>
        public HomeModule(IDataStore dataStore, IUserStore userStore)
        {
            log.Trace("HomeModule: Registering routes.");
            db = dataStore;

            // __________________ BEGIN ROUTE REQUESTS _____________________

            this.RequiresAuthentication();

            // RequiresAuthentication above applies to every route of the module. "/" and "/Index"
            // share this handler. It looks up the user's customer and passes its name, its id and
            // the data service address to the view through ViewBag. The model itself is a plain
            // LayoutViewModel that only supplies the menu.
            Get["/"] = Get["/Index"] = _ =>
            {
                UserIdentity user = userStore.FindByUserName(Context.CurrentUser.UserName);
                Data.Customer customer = db.GetCustomer(user.CustomerId);
                ViewBag.customerName = customer.CustomerName;
                ViewBag.customerId = customer.Id;
                ViewBag.cloudIp = db.GetDataServiceAddress();
                return View["Home/Index.cshtml", new LayoutViewModel(Context)];
            };

            Get["/Support"] = _ =>
            {
                var model = new SupportViewModel(Context);
                // The version comes from the web configuration, not from the data store.
                model.SoftwareVersion = WebConfig.SoftwareVersion;
                return View["Home/Support.cshtml", model];
            };

            Get["/Settings"] = _ =>
            {
                // The claim check runs inside the handler, so only the Settings routes need the
                // admin claim, while the rest of the module needs just authentication.
                this.RequiresClaims(new[] { "admin" });
                SettingsViewModel model = new SettingsViewModel(Context);

                model.DataServiceAddress = db.GetDataServiceAddress();

                return View["Home/Settings.cshtml", model];
            };

            Post["/Settings"] = _ =>
            {
                this.RequiresClaims(new[] { "admin" });
                try
                {
                    // Runs after the claim check, so a non-admin is refused before the token is
                    // examined. A bad token returns 403 with a text body instead of letting the
                    // exception escape.
                    this.ValidateCsrfToken();
                }
                catch (Nancy.Security.CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.")
                        .WithStatusCode(HttpStatusCode.Forbidden);
                }

                // Binds the posted form fields onto a SettingsViewModel; only DataServiceAddress
                // is used.
                SettingsViewModel model = this.Bind();

                db.SetDataServiceAddress(model.DataServiceAddress);

                // After saving, the browser is sent back to the home page.
                return Response.AsRedirect("/");
            };

            // Builds one table row per chamber of the current user and returns the rows as a JSON
            // object with a single "data" key that holds an array of string arrays.
            Get["/GetData"] = _ =>
            {
                UserIdentity user = userStore.FindByUserName(Context.CurrentUser.UserName);
                var chambers = user.GetChambers(db);
                var data = new List<List<string>>();
                foreach (var chamber in chambers)
                {
                    // Each chamber is wrapped on its own, so a chamber whose status, config or
                    // customer lookup throws is logged and left out while the others still appear.
                    try
                    {
                        StringBuilder builder = new StringBuilder();
                        foreach (var entry in chamber.CurrentStatus.DataValues)
                        {
                            // Value keys are offset by one to match input tags; with numeric keys,
                            // key 0 is looked up as PV_1 and key 1 as PV_2.
                            var tagValue = string.Format("PV_{0}", entry.Key + 1);
                            var input = chamber.CurrentConfig.Inputs.FirstOrDefault(x => x.Tag == tagValue);
                            if (input != null)
                            {
                                // Matched values build up as "value units; " pairs. For example,
                                // 21.5 with C, then 40 with %, gives "21.5 C; 40 %; ".
                                builder.Append(entry.Value);      // current input value
                                builder.Append(" ");
                                builder.Append(input.Units);      // current input value units
                                builder.Append("; ");
                            }
                            else
                            {
                                // A value with no matching input is logged and left out of the
                                // text.
                                log.Warn("Chamber: " + chamber.Id + " - TagValue[" + tagValue + "] not found in CurrentConfig.Inputs");
                            }
                        }
                        // Cells in order: a link to the chamber's status page, customer name,
                        // status timestamp, program mode, status images and the values text. Text
                        // taken from data is HTML-encoded because the cells hold HTML. The link
                        // name falls back to the serial number when the chamber has no name.
                        var cellDataList = new List<string>();
                        cellDataList.Add("<a href=\"/Chamber/Status/" + HttpUtility.HtmlEncode(chamber.Id.ToString()) + "\">" + HttpUtility.HtmlEncode(chamber.Name ?? chamber.SerialNumber) + "</a>");
                        cellDataList.Add(HttpUtility.HtmlEncode(db.GetCustomer(chamber.CustomerId).CustomerName));
                        // Invariant culture keeps the timestamp text independent of the server
                        // locale.
                        cellDataList.Add(chamber.CurrentStatus.Timestamp.ToString(CultureInfo.InvariantCulture));
                        cellDataList.Add(HttpUtility.HtmlEncode(chamber.CurrentStatus.ProgramMode));
                        // The light image name is the lowercased LightStatus text. The alarm image
                        // is appended only when AlarmStatus is true.
                        var statusString = "<img src=\"/Content/images/status_lights_" + chamber.CurrentStatus.LightStatus.ToString().ToLower()
                            + ".png\" />" + (chamber.CurrentStatus.AlarmStatus ? "<img src=\"/Content/images/alarms.png\" />" : string.Empty);
                        cellDataList.Add(statusString);
                        cellDataList.Add(HttpUtility.HtmlEncode(builder.ToString()));
                        data.Add(cellDataList);
                    }
                    catch (Exception e)
                    {
                        log.Error(e, "Failed to add chamber with id " + chamber.Id + " to chamber list");
                    }
                }

                var dict = new Dictionary<string, List<List<string>>>();
                dict["data"] = data;

                // Serialized to UTF-8 up front, so the Contents delegate only copies bytes to the
                // output stream.
                byte[] jsonBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dict));

                return new Nancy.Response()
                {
                    ContentType = "application/json",
                    Contents = s =>
                    {
                        s.Write(jsonBytes, 0, jsonBytes.Length);
                    }
                };
            };
        }
    }
}
