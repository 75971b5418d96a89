/*
 * A Nancy module mounted under "chamber" serves the pages and JSON endpoints for viewing, editing,
 * locking, unlocking and deleting chambers, plus their user lists, chart data and a device fetch.
 * The constructor registers every route as a lambda. Each lambda resolves the signed-in user
 * through the user store, checks access with claims or IsAuthorizedForChamber, and reads or writes
 * chambers through the shared data store. The private helpers fill the view model's input flags
 * and control link, and build the chamber table rows. Responses are Razor views, redirects,
 * plain-text errors or JSON strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;
using NLog;
using Nancy;
using Nancy.Helpers;
using Nancy.ModelBinding;
using Nancy.Security;
using ZenveRia.Core.Web.Modules.Shared;
using MongoDB.Bson;
using System.Globalization;
using FeatureToggle;
using Newtonsoft.Json;

namespace ZenveRia.Core.Web.Modules.Chamber
{
    public class ChamberModule : NancyModule
    {
        /// <summary>
        /// Sets each InputNEnabled flag when the live status holds a data value for that input,
        /// with keys 0 to 6 mapping to Input1 to Input7. Keys outside that range are ignored. For
        /// example, keys {0, 2, 9} enable Input1 and Input3, leave the other five false and drop 9.
        /// </summary>
        private void SetChamberInputsEnabled(Data.Chamber chamber, ChamberViewModel model)
        {
            bool[] chamberInputs = new bool[7];
            if (chamber.CurrentStatus != null && chamber.CurrentStatus.DataValues != null)
            {
                foreach (var input in chamber.CurrentStatus.DataValues)
                {
                    if (input.Key >= 0 && input.Key < 7)
                    {
                        chamberInputs[input.Key] = true;
                    }
                }

                // These assignments run only when a status with data values exists. Otherwise the
                // model keeps whatever flags it already had, such as values bound from a posted
                // form.
                model.Input1Enabled = chamberInputs[0];
                model.Input2Enabled = chamberInputs[1];
                model.Input3Enabled = chamberInputs[2];
                model.Input4Enabled = chamberInputs[3];
                model.Input5Enabled = chamberInputs[4];
                model.Input6Enabled = chamberInputs[5];
                model.Input7Enabled = chamberInputs[6];
            }
        }

        private string GetHardwareLinkUrl(string chamberId, string chamberLinkUrl)
        {
            string result = null;

            //if the chamber has a link URL, use our standard /Chamber/Control/<chamberId> URL string
            if (!String.IsNullOrEmpty(chamberId) && !String.IsNullOrEmpty(chamberLinkUrl))
            {
                result = "/Chamber/Control/" + chamberId;
            }
            
            return result;
        }

        /// <summary>
        /// One logger per class. Route lambdas and GetChambers use it to record failures they turn
        /// into redirects or error responses.
        /// </summary>
        private readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Assigned once in the constructor and captured by every route lambda, so all requests
        /// handled by this module instance share the same store.
        /// </summary>
        private readonly IDataStore db;

        /// <summary>
        /// The "chamber" base path prefixes every route below, so "/Details/{Id}/" is served at
        /// /chamber/Details/{Id}/. The redirects in this file use the "/Chamber/..." form of these
        /// paths.
        /// </summary>
        public ChamberModule(IDataStore dataStore, IUserStore userStore) : base("chamber")
        {
            log.Trace("ChamberModule: Registering routes.");

            db = dataStore;
            // Applies to the whole module, so every route here runs only for an authenticated
            // request. The lambdas rely on this when they read Context.CurrentUser.UserName.
            this.RequiresAuthentication();

            // Proxies a request to the given device URL
            Get["/ProxyDevice"] = _ => {
                // The cast yields null when the query has no "url" parameter, and the whitespace
                // check below catches that case.
                string url = (string)Request.Query["url"];
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                // Validate the URL: only the device link of a chamber the user may see
                if (string.IsNullOrWhiteSpace(url) || (!url.StartsWith("http://") && !url.StartsWith("https://"))
                    || !user.GetChambers(db).Any(c => c.LinkUrl == url))
                {
                    return Response.AsText("Invalid or missing URL").WithStatusCode(Nancy.HttpStatusCode.BadRequest);
                }
                // Proxy the request
                using (var webClient = new WebClient())
                {
                    try
                    {
                        // A synchronous GET whose body is passed back labelled text/xml, whatever
                        // the device actually returned.
                        var result = webClient.DownloadString(url);
                        return Response.AsText(result, "text/xml");
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including WebClient's exception for an error status from
                        // the device, becomes a 502 carrying the exception message.
                        return Response.AsText("Proxy error: " + ex.Message).WithStatusCode(Nancy.HttpStatusCode.BadGateway);
                    }
                }
            };

            // Authorization is checked on the route id before anything is loaded, so an
            // unauthorized user is redirected without touching the chamber.
            Get["/Details/{Id}/"] =  _ =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                if (!user.IsAuthorizedForChamber(_.Id, db))
                {
                    return Response.AsRedirect("/Chamber/Index");
                }

                var chamber = db.GetChamber((string)_.Id);
                var customer = db.GetCustomer(chamber.CustomerId);

                // Parallel arrays indexed 0 to 6 hold the display label and unit for inputs PV_1
                // to PV_7.
                var chamberInputs = new string[7];
                var chamberUnits = new string[7];

                for (var i = 0; i < 7; i++)
                {
                    // Slot i uses tag PV_{i+1}. If the config has an input with Tag "PV_3", Name
                    // "Temp" and Units "C", slot 2 shows "Temp" and "C". Without a match the label
                    // stays "PV_3" and the unit stays empty. Only the first matching input is
                    // used.
                    var tagName = $"PV_{i + 1}";

                    //assign the default names in case we don't use information from the configuration
                    chamberInputs[i] = tagName;
                    chamberUnits[i] = String.Empty;

                    //get the input meta data from the current configuration and write it out if it is available
                    var inputMetaData = chamber.CurrentConfig.Inputs.FirstOrDefault(input => input.Tag == tagName);
                    if (inputMetaData != null)
                    {
                        chamberInputs[i] = inputMetaData.Name;
                        chamberUnits[i] = inputMetaData.Units;
                    }
                }

                // Tag lists are flattened to comma-separated text, so tags A and B show as "A, B".
                // LinkUrl holds the control-page path, while ChamberLinkUrl keeps the raw device
                // address.
                var model = new ChamberViewModel(Context)
                {
                    Id = chamber.Id.ToString(),
                    Name = chamber.Name,
                    CustomerName = customer.CustomerName,
                    ExpirationDate = chamber.ExpirationDate,
                    Locked = chamber.Locked,
                    ChamberLinkUrl = chamber.LinkUrl,
                    LinkUrl = GetHardwareLinkUrl(chamber.Id.ToString(), chamber.LinkUrl),
                    RecordingResolution = chamber.RecordingResolution,
                    Input1 = chamberInputs[0],
                    Input2 = chamberInputs[1],
                    Input3 = chamberInputs[2],
                    Input4 = chamberInputs[3],
                    Input5 = chamberInputs[4],
                    Input6 = chamberInputs[5],
                    Input7 = chamberInputs[6],
                    Units1 = chamberUnits[0],
                    Units2 = chamberUnits[1],
                    Units3 = chamberUnits[2],
                    Units4 = chamberUnits[3],
                    Units5 = chamberUnits[4],
                    Units6 = chamberUnits[5],
                    Units7 = chamberUnits[6],
                    IsUserSiteAdmin = user.HasClaim("admin"),
                    IsCustomer = user.HasClaim("customer"),
                    LightTags = string.Join(", ", chamber.CurrentConfig.OutputLightTags),
                    EventTags = string.Join(", ", chamber.CurrentConfig.OutputEventTags),
                    AlarmTags = string.Join(", ", chamber.CurrentConfig.AlarmsTags)
                };

                // Runs after the initializer because the flags come from the chamber's live
                // status, not from its configuration.
                SetChamberInputsEnabled(chamber, model);
                return View["Chamber/Details.cshtml", model];
            };

            Get["/Edit/{Id}/"] = _ =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                var neededClaims = new List<string>() {
                    "customer",
                    "admin"
                };

                this.RequiresAnyClaim(neededClaims);

                if (!user.IsAuthorizedForChamber(_.Id, db))
                {
                    return Response.AsRedirect("/Chamber/Index");
                }

                var chamber = db.GetChamber((string)_.Id);
                var customer = db.GetCustomer(chamber.CustomerId);

                var chamberInputs = new string[7];
                var chamberUnits = new string[7];

                for (var i = 0; i < 7; i++)
                {
                    var tagName = $"PV_{i + 1}";

                    //assign the default names in case we don't use information from the configuration
                    chamberInputs[i] = tagName;
                    chamberUnits[i] = String.Empty;

                    //get the input meta data from the current configuration and write it out if it is available
                    var inputMetaData = chamber.CurrentConfig.Inputs.FirstOrDefault(input => input.Tag == tagName);
                    if (inputMetaData != null)
                    {
                        chamberInputs[i] = inputMetaData.Name;
                        chamberUnits[i] = inputMetaData.Units;
                    }
                }

                // The edit form offers a single resolution choice, and the model is preset to 1
                // rather than the chamber's stored RecordingResolution.
                var recordingResolutions = new List<int>
                {
                    1
                };

                var model = new ChamberViewModel(Context)
                {
                    Id = chamber.Id.ToString(),
                    Name = chamber.Name,
                    CustomerName = customer.CustomerName,
                    ExpirationDate = chamber.ExpirationDate,
                    Locked = chamber.Locked,
                    ChamberLinkUrl = chamber.LinkUrl,
                    LinkUrl = GetHardwareLinkUrl(chamber.Id.ToString(), chamber.LinkUrl),
                    RecordingResolution = 1,
                    RecordingResolutions = recordingResolutions,
                    Input1 = chamberInputs[0],
                    Input2 = chamberInputs[1],
                    Input3 = chamberInputs[2],
                    Input4 = chamberInputs[3],
                    Input5 = chamberInputs[4],
                    Input6 = chamberInputs[5],
                    Input7 = chamberInputs[6],
                    Units1 = chamberUnits[0],
                    Units2 = chamberUnits[1],
                    Units3 = chamberUnits[2],
                    Units4 = chamberUnits[3],
                    Units5 = chamberUnits[4],
                    Units6 = chamberUnits[5],
                    Units7 = chamberUnits[6],
                    LightTags = string.Join(", ", chamber.CurrentConfig.OutputLightTags),
                    EventTags = string.Join(", ", chamber.CurrentConfig.OutputEventTags),
                    AlarmTags = string.Join(", ", chamber.CurrentConfig.AlarmsTags)
                };

                SetChamberInputsEnabled(chamber, model);
                return View["Chamber/Edit.cshtml", model];
            };

            // The CSRF token is checked first, so a bad token returns 403 before any user or
            // chamber lookup.
            Post["/Edit/{Id}/"] = _ =>
            {
                try
                {
                    this.ValidateCsrfToken();
                }
                catch (Nancy.Security.CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(Nancy.HttpStatusCode.Forbidden);
                }

                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                var neededClaims = new List<string>
                {
                    "customer",
                    "admin"
                };

                this.RequiresAnyClaim(neededClaims);

                // First gate: the chamber named in the route must belong to this user.
                if (!user.IsAuthorizedForChamber(_.Id, db))
                {
                    return Response.AsRedirect("/Chamber/Index");
                }

                var chamber = db.GetChamber(_.Id);

                try
                {
                    // Binds the posted form, including its Id field, into a fresh view model.
                    var model = this.Bind<ChamberViewModel>();
                    SetChamberInputsEnabled(chamber, model);
                    // Second gate on the Id carried in the form body. A form whose hidden Id names
                    // a chamber the user may not access is redirected even though the route id
                    // passed.
                    if (!user.IsAuthorizedForChamber(model.Id, db))
                    {
                        return Response.AsRedirect("/Chamber/Index");
                    }

                    // Only the name, the device link and the recording resolution are copied from
                    // the form. The bound input labels, units and flags are not written to the
                    // chamber.
                    chamber.Name = model.Name;
                    chamber.LinkUrl = model.ChamberLinkUrl;

                    chamber.RecordingResolution = model.RecordingResolution;
                    
                    if (user.HasClaim("admin"))
                    {
                        // SpecifyKind relabels the bound value as UTC without shifting it, so
                        // 14:00 entered in the form is stored as 14:00 UTC. Only admins can change
                        // the expiration date.
                        chamber.ExpirationDate = DateTime.SpecifyKind(model.ExpirationDate, DateTimeKind.Utc);
                    }

                    db.UpdateChamber(chamber);
                }
                catch (Exception error)
                {
                    // Any exception while binding or saving is logged with the route id and
                    // becomes a 500 with a generic message.
                    log.Error("Failed to update chamber with id " + _.Id, error);
                    return Response.AsText("Failed to update the chamber.").WithStatusCode(Nancy.HttpStatusCode.InternalServerError);
                }

                // The redirect uses the loaded chamber's id, not the form's, so the user lands on
                // the chamber from the route.
                return Response.AsRedirect("/Chamber/Details/" + chamber.Id.ToString());
            };

            // Requires the admin claim, then a valid CSRF token, then sets Locked and saves the
            // chamber.
            Post["/Lock/{Id}/"] = _ =>
            {
                this.RequiresClaims(new List<string> { "admin" });

                try
                {
                    this.ValidateCsrfToken();
                }
                catch (Nancy.Security.CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(Nancy.HttpStatusCode.Forbidden);
                }

                try
                {
                    var chamber = db.GetChamber(_.Id);
                    chamber.Locked = true;

                    db.UpdateChamber(chamber);
                    return Response.AsRedirect("/Chamber/Details/" + chamber.Id.ToString());
                }
                catch (Exception e)
                {
                    // A failed load or save is logged, and the user is sent back to the index
                    // rather than shown an error status.
                    log.Error("Failed to lock chamber with id " + _.Id, e);
                    return Response.AsRedirect("/Chamber/Index");
                }
            };

            // Mirrors the lock route with Locked set to false, using the same claim, CSRF and
            // failure handling.
            Post["/Unlock/{Id}/"] = _ =>
            {
                this.RequiresClaims(new List<string> { "admin" });

                try
                {
                    this.ValidateCsrfToken();
                }
                catch (Nancy.Security.CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(Nancy.HttpStatusCode.Forbidden);
                }

                try
                {
                    var chamber = db.GetChamber(_.Id);
                    chamber.Locked = false;

                    db.UpdateChamber(chamber);
                    return Response.AsRedirect("/Chamber/Details/" + chamber.Id.ToString());
                }
                catch (Exception e)
                {
                    log.Error("Failed to unlock chamber with id " + _.Id, e);
                    return Response.AsRedirect("/Chamber/Index");
                }
            };

            Post["/Delete/{Id}/"] = _ =>
            {
               // The user is looked up before the claim and CSRF checks, but it is first used
               // inside the try block below.
               var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                var neededClaims = new List<string> { "customer",
                                                      "admin" };

                this.RequiresAnyClaim(neededClaims);

                try
                {
                    this.ValidateCsrfToken();
                }
                catch (Nancy.Security.CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(Nancy.HttpStatusCode.Forbidden);
                }

                try
                {
                    var isUserSiteAdmin = user.HasClaim("admin");
                    // Admins may delete any chamber. Customers may delete only chambers they are
                    // authorized for.
                    if (isUserSiteAdmin || (user.HasClaim("customer") 
                        && user.IsAuthorizedForChamber(_.Id, db)))
                    {
                        // When neither condition holds, nothing is deleted, yet the request still
                        // ends in the same redirect as a successful delete.
                        db.DeleteChamber(_.Id);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Failed to delete chamber with id " + _.Id, e);
                    // A store failure during delete is logged and reported as a 500 instead of
                    // redirecting.
                    return Response.AsText("Failed to delete the chamber.").WithStatusCode(Nancy.HttpStatusCode.InternalServerError);
                }

                return Response.AsRedirect("/Chamber/Index");
            };

            // The chained assignment maps both "/" and "/Index" to one handler. The page model
            // carries only layout data and no chamber list.
            Get["/"] = Get["/Index"] = _ =>
            {
                var model = new LayoutViewModel(Context);
                return View["Chamber/Index.cshtml", model];
            };

            Get["/GetChambers"] = _ =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);
                // Lists the chambers visible to the signed-in user, using the JSON shape built by
                // GetChambers.
                return GetChambers(user);
            };

            Get["/GetChambers/{Id}"] = c =>
            {
                // Lists the chambers of another user looked up by id. The caller must be able to
                // manage that user.
                var user = userStore.FindById(c.Id);
                if (!userStore.FindByUserName(Context.CurrentUser.UserName).CanManageUser(user))
                {
                    // Returning the status code directly makes Nancy send an empty 403 response.
                    return Nancy.HttpStatusCode.Forbidden;
                }
                return GetChambers(user);
            };

            Post["/GetChartData"] = _ =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);
                // The chamber id comes from the bound request body, not from the route.
                var chartRequest = this.Bind<GetChartRequest>();
                var chamberId = chartRequest.chamberId;
                var chamber = db.GetChamber(chamberId);

                // Only allow users to access charts which they are allowed to see.
                if (user.Chambers.Contains(chamberId)
                    || (user.HasClaim("customer")
                        && user.CustomerId.Equals(chamber.CustomerId))
                    || user.HasClaim("admin"))
                {
                    var converter = new GraphDataConverter(db, chamber, chartRequest);
                    // GraphDataConverter receives the store, the chamber and the full request, and
                    // produces the JSON sent back.
                    return converter.GetJson();
                }
                // Unauthorized callers get an empty 200 body rather than an error status.
                return String.Empty;
            };

            // Gets general chamber metadata to populate GUI
            Post["/GetChartMetadata"] = _ =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                var chartRequest = this.Bind<GetChartRequest>();

                var chamberId = chartRequest.chamberId;
                var chamber = db.GetChamber(chamberId);

                // Only allow users to access charts which they are allowed to see.
                if (user.Chambers.Contains(chartRequest.chamberId)
                    || (user.HasClaim("customer")
                        && user.CustomerId.Equals(chamber.CustomerId))
                    || user.HasClaim("admin"))
                {
                    // A null first record means the chamber has no readable data, which leads to
                    // the empty-string reply below.
                    var firstChamberData = db.GetFirstChamberDataReadable(chamber.Id);
                    if (firstChamberData != null)
                    {
                        var leftAxisOptions = new List<string>();
                        var rightAxisOptions = new List<string>();
                        // The right axis can be left unused, so "None" comes before the input
                        // names; the left axis has no such option. Inputs Temp and Humidity give
                        // left [Temp, Humidity] and right [None, Temp, Humidity].
                        rightAxisOptions.Add("None"); //add the 'None' option first

                        foreach (var input in chamber.CurrentConfig.Inputs)
                        {
                            leftAxisOptions.Add(input.Name);
                            rightAxisOptions.Add(input.Name);
                        }

                        var lastRecord = db.GetLastChamberDataReadable(chamber.Id);
                        // The end time is the last record's epoch value plus Count times 60. For
                        // example, a record at 1,000,000 with Count 5 gives 1,000,300.
                        var lastTimestamp = DateTimeToUnix.ToUnixEpoch(lastRecord.Timestamp) + (lastRecord.Count * 60);

                        var metadata = new ChartMetadata()
                        {
                            left = leftAxisOptions,
                            right = rightAxisOptions,
                            firstTimestamp = DateTimeToUnix.ToUnixEpoch(firstChamberData.Timestamp),
                            lastTimestamp = lastTimestamp
                        };

                        // Newtonsoft serializes the property names as declared, giving keys left,
                        // right, firstTimestamp and lastTimestamp.
                        return JsonConvert.SerializeObject(metadata);
                    }

                    // Default answer in case a chamber has no data.
                    return String.Empty;
                }

                // Unauthorized users will not be given chart data.
                return String.Empty;
            };

            // Loads the chamber and its customer by route id, then renders the status page only if
            // the user is authorized for that chamber id, otherwise redirects to the index.
            Get["/Status/{Id}"] = c =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                var chamber = db.GetChamber(c.Id);
                var customer = db.GetCustomer(chamber.CustomerId);

                var model = new ChamberViewModel(Context)
                {
                    Id = chamber.Id.ToString(),
                    CustomerName = customer.CustomerName,
                    Name = chamber.Name,
                    LinkUrl = GetHardwareLinkUrl(chamber.Id.ToString(), chamber.LinkUrl)
                };

                if (user.IsAuthorizedForChamber(model.Id, db))
                {
                    return View["Chamber/Status.cshtml", model];
                }

                return Response.AsRedirect("/Chamber/Index");
            };

            // Follows the same pattern as Status, but uses ChamberUsersViewModel built with a null
            // second argument.
            Get["/Users/{Id}"] = c =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                var chamber = db.GetChamber(c.Id);
                var customer = db.GetCustomer(chamber.CustomerId);

                var model = new ChamberUsersViewModel(Context, null)
                {
                    Id = chamber.Id.ToString(),
                    Name = chamber.Name,
                    CustomerName = customer.CustomerName,
                    LinkUrl = GetHardwareLinkUrl(chamber.Id.ToString(), chamber.LinkUrl)
                };

                if (user.IsAuthorizedForChamber(model.Id, db))
                {
                    return View["Chamber/Users.cshtml", model];
                }

                return Response.AsRedirect("/Chamber/Index");
            };

            // Unlike Details and Status, LinkUrl here is the chamber's raw device address, not the
            // control-page path from GetHardwareLinkUrl.
            Get["/Control/{Id}"] = c =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                var chamber = db.GetChamber(c.Id);
                var customer = db.GetCustomer(chamber.CustomerId);

                var model = new ChamberViewModel(Context)
                {
                    Id = chamber.Id.ToString(),
                    Name = chamber.Name,
                    CustomerName = customer.CustomerName,
                    LinkUrl = chamber.LinkUrl
                };

                if (user.IsAuthorizedForChamber(model.Id, db))
                {
                    return View["Chamber/Control.cshtml", model];
                }

                return Response.AsRedirect("/Chamber/Index");
            };

            Get["/GetUsers/{Id}"] = c =>
            {
                var user = userStore.FindByUserName(Context.CurrentUser.UserName);

                var chamber = db.GetChamber(c.Id);
                var chamberId = chamber.Id.ToString();

                IEnumerable<IUser> chamberActiveUsers;

                // An unauthorized user gets an empty list, not a redirect, so the reply is still
                // valid JSON with no rows.
                if (user.IsAuthorizedForChamber(chamberId, db))
                {
                    chamberActiveUsers = db.GetChamberActiveUsers(chamber.Id.ToString());
                }
                else
                {
                    chamberActiveUsers = new List<IUser>();
                }

                // Each user becomes one row ordered as user name, last name, first name and email.
                var dt = chamberActiveUsers.Select(u => new List<string>()
                {
                    u.UserName,
                    u.LastName,
                    u.FirstName,
                    u.EmailAddress
                }).ToList();

                // The rows sit under a single "data" key, for example
                // {"data":[["jdoe","Doe","Jo","j@x"]]}.
                var responseDict = new Dictionary<string, List<List<string>>>
                {
                    ["data"] = dt
                };

                var outputString = JsonConvert.SerializeObject(responseDict);

                // The JSON is encoded to UTF-8 once, and the Contents delegate writes those bytes
                // to the response stream when Nancy sends the reply.
                var jsonBytes = Encoding.UTF8.GetBytes(outputString);
                var response = new Response
                {
                    ContentType = "application/json",
                    Contents = s => s.Write(jsonBytes, 0, jsonBytes.Length)
                };

                return response;
            };
            
        }

        /// <summary>
        /// Builds one table row of four cells for each chamber the user can see, and returns them
        /// in the same {"data": rows} JSON shape as GetUsers.
        /// </summary>
        private object GetChambers(UserIdentity user)
        {
            var chamberList = user.GetChambers(db);

            var dt = new List<List<string>>();
            foreach (var chamber in chamberList)
            {
                try
                {
                    var rows = new List<string>();
                    // The first cell is a link to the chamber's status page. The label is the
                    // HTML-encoded name, or the serial number when the name is null. The id is
                    // inserted without encoding.
                    rows.Add("<a href=\"/Chamber/Status/" + chamber.Id.ToString() + "\" data-key=\""
                             + chamber.Id.ToString() + "\">" + HttpUtility.HtmlEncode(chamber.Name ?? chamber.SerialNumber) + "</a>");
                    // The customer cell reads "Name - CustomerId", encoded as a whole.
                    rows.Add(HttpUtility.HtmlEncode(db.GetCustomer(chamber.CustomerId).CustomerName + " - " + chamber.CustomerId));
                    // Uses the invariant culture, so the timestamp text does not change with the
                    // server's locale.
                    rows.Add(chamber.CurrentStatus.Timestamp.ToString(CultureInfo.InvariantCulture));
                    rows.Add(HttpUtility.HtmlEncode(chamber.CurrentStatus.ProgramMode));
                    dt.Add(rows);
                }
                catch (Exception e)
                {
                    // A chamber whose row cannot be built, for example because its status or
                    // customer lookup fails, is logged and skipped, so the rest of the list is
                    // still returned.
                    log.Error(e, "Failed to add chamber with id " + chamber.Id.ToString() + " to chamber list");
                    continue;
                }
            }

            var responseDict = new Dictionary<string, List<List<string>>>
            {
                ["data"] = dt
            };

            var outputString = JsonConvert.SerializeObject(responseDict);

            var jsonBytes = Encoding.UTF8.GetBytes(outputString);
            var response = new Response
            {
                ContentType = "application/json",
                Contents = s => s.Write(jsonBytes, 0, jsonBytes.Length)
            };

            return response;
        }
        // we declare this class to allow dynamic creation of a dictionary that can support
        // various types that extend object
        protected class GenericDictionary
        {
            /// <summary>
            /// Dictionary.Add throws ArgumentException when the key already exists, so each key can
            /// be added only once.
            /// </summary>
            public void Add<T>(string key, T value) where T : class
            {
                dict.Add(key, value);
            }

            /// <summary>
            /// Throws KeyNotFoundException for a missing key. The "as" cast returns null when the
            /// stored value is not a T.
            /// </summary>
            public T GetValue<T>(string key) where T : class
            {
                return this.dict[key] as T;
            }

            public bool ContainsKey(string key)
            {
                return this.dict.ContainsKey(key);
            }

            /// <summary>
            /// Returns the inner dictionary itself, so changes made through it affect this
            /// instance.
            /// </summary>
            public Dictionary<string, object> GetDict()
            {
                return this.dict;
            }

            private readonly Dictionary<string, object> dict = new Dictionary<string, object>();
        }
    }
}
