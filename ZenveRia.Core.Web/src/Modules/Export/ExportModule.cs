/*
 * Handles authenticated export routes under "export": it lists a user's saved export requests as
 * JSON rows, records new requests, deletes requests, and builds a zipped CSV download for one
 * request. Every route first resolves the current user through the user store. Create and delete
 * check the CSRF token before changing anything. The download route fetches chamber records in two
 * passes: a wider window to find the records that overlap the request, then the exact span between
 * them. It then keeps only the sample lines whose own timestamps fall inside the requested range.
 */
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;
using Nancy;
using Nancy.Helpers;
using Nancy.ModelBinding;
using Nancy.Security;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ZenveRia.Core.Web.Modules.Export
{
    public class ExportModule : NancyModule
    {
        private readonly IDataStore db;

        /// <summary>
        /// One logger per class; the download and list routes use it to record per-item failures
        /// instead of failing the whole response.
        /// </summary>
        private readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public ExportModule(IDataStore dataStore, IUserStore userStore) : base("export")
        {
            log.Trace("ChamberModule: Registering routes.");
            db = dataStore;

            // Applies to every route registered below, so each handler can rely on
            // Context.CurrentUser being set.
            this.RequiresAuthentication();

            //NOTE: Add any routes you want availible to logged in users here
            Get["/"] = Get["/Index"] = _ =>
            {
                UserIdentity user = userStore.FindByUserName(Context.CurrentUser.UserName);
                ViewBag.customerId = user.CustomerId;

                // The view model receives the user's chambers so the form can offer only those
                // chambers.
                ExportCreateViewModel vm = new ExportCreateViewModel(Context, user.GetChambers(db))
                {
                    UserId = user.UserId.ToString()
                };
                return View["Export/Index.cshtml", vm];
            };

            Get["/GetExports"] = _ =>
            {
                UserIdentity user = userStore.FindByUserName(Context.CurrentUser.UserName);
                IEnumerable<ExportRequest> exports;
                // Users with the admin or customer claim see the requests for all chambers they
                // can reach; anyone else sees only the requests they created.
                if (user.HasClaim("admin") || user.HasClaim("customer"))
                {
                    exports = db.GetExportRequests(user.GetChambers(db));
                }
                else
                {
                    exports = db.GetUserExportRequests(user.UserId);
                }

                return GetExports(exports);
            };

            Get["/GetExports/{Id}/"] = c =>
            {
                // The user is looked up from the route id; the current user must be able to manage
                // that user, or the route answers 403 before any data is read.
                UserIdentity user = userStore.FindById(c.Id);
                if (!userStore.FindByUserName(Context.CurrentUser.UserName).CanManageUser(user))
                {
                    return HttpStatusCode.Forbidden;
                }
                return GetExports(db.GetExportRequests(user.GetChambers(db)));
            };

            Post["/Create"] = _ =>
            {
                try
                {
                    this.ValidateCsrfToken();
                }
                catch (CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
                }

                ExportCreateViewModel vm = this.Bind();
                // SpecifyKind only relabels the bound values as UTC; the clock time is not
                // shifted.
                vm.StartDate = DateTime.SpecifyKind(vm.StartDate, DateTimeKind.Utc);
                vm.EndDate = DateTime.SpecifyKind(vm.EndDate, DateTimeKind.Utc);

                // With no chamber chosen nothing is stored, and the route still returns an empty
                // 200 response.
                if (!string.IsNullOrEmpty(vm.ChamberId))
                {
                    UserIdentity user = userStore.FindByUserName(Context.CurrentUser.UserName);

                    string customerId = db.GetChamber(vm.ChamberId).CustomerId;
                    ViewBag.customerId = customerId;

                    // If the user is not authorized for the chamber the request is dropped
                    // silently, with the same empty response as a success.
                    if (user.IsAuthorizedForChamber(vm.ChamberId, db))
                    {
                        db.AddExportRequest(user.UserId.ToString(), customerId, vm.Description, MongoDB.Bson.ObjectId.Parse(vm.ChamberId), vm.StartDate, vm.EndDate);
                    }
                }

                return string.Empty;
            };

            // Deletes requests for the current user's customer; the variant below acts for another
            // user once CanManageUser allows it.
            Post["Delete"] = x =>
            {
                UserIdentity user = userStore.FindByUserName(Context.CurrentUser.UserName);
                return DeleteExport(user);
            };

            Post["Delete/{Id}"] = x =>
            {
                UserIdentity user = userStore.FindById(x.Id);
                if (!userStore.FindByUserName(Context.CurrentUser.UserName).CanManageUser(user))
                {
                    return HttpStatusCode.Forbidden;
                }
                return DeleteExport(user);
            };

            Get["/Download/{Id}/"] = c =>
            {
                UserIdentity user = userStore.FindByUserName(Context.CurrentUser.UserName);
                string customerId = user.CustomerId;
                ViewBag.customerId = customerId;

                DateTime? firstTimestamp = null;
                DateTime? lastTimestamp = null;

                // The request is looked up within the current user's customer id, together with
                // the id from the route.
                ExportRequest export = db.GetExportRequest(customerId, c.Id);

                // Adjust date range to possibly catch more data
                // Will filter this down later
                DateTime adjustedStartDate = export.StartDate.AddHours(-8);
                // Widening the window by eight hours on each side catches records that started
                // before the range but still hold samples inside it.
                DateTime adjustedEndDate = export.EndDate.AddHours(8);

                IEnumerable<DeviceData> datas = db.GetChamberData(export.GetChamber().Id, adjustedStartDate, adjustedEndDate);
                if (datas != null && datas.Any())
                {
                    foreach (DeviceData data in datas)
                    {
                        DateTime start = data.Timestamp;
                        // Each record is treated as covering four hours from its timestamp. For a
                        // 10:00 to 12:00 request, a 07:00 record (07:00 to 11:00) overlaps and
                        // counts, while a 13:00 record does not.
                        DateTime end = data.Timestamp.AddHours(4);
                        if (start <= export.EndDate 
                            && end >= export.StartDate)
                        {
                            // first and last come from the first and last overlapping records in
                            // the order the store returns them.
                            lastTimestamp = data.Timestamp;
                            if (!firstTimestamp.HasValue)
                            {
                                firstTimestamp = data.Timestamp;
                            }
                        }
                    }
                }

                IEnumerable<DeviceData> dataInRange = null;
                if (firstTimestamp.HasValue
                    && lastTimestamp.HasValue)
                {
                    // The second query narrows the fetch to the span between the first and last
                    // overlapping records.
                    dataInRange = db.GetChamberData(export.GetChamber().Id, firstTimestamp.Value, lastTimestamp.Value);
                }

                if (dataInRange != null)
                {
                    // Materializing once keeps Any, First and the loop below from enumerating the
                    // query again.
                    IList<DeviceData> resultset = dataInRange as IList<DeviceData> ?? dataInRange.ToList();
                    if (resultset.Any())
                    {
                        if (user.IsAuthorizedForChamber(export.ChamberId.ToString(), db))
                        {
                            try
                            {
                                string outputFileName = export.Description ?? "export";
                                var charactersToReplace = new List<char>(Path.GetInvalidFileNameChars());
                                charactersToReplace.AddRange(new char[] { ' ', ';' });

                                // Each invalid file-name character, space and semicolon becomes a
                                // dash, so "Run 1; test" becomes "Run-1--test" and the download is
                                // named "Run-1--test.zip".
                                outputFileName = charactersToReplace.Aggregate(outputFileName, (current, invalidChar) => current.Replace(invalidChar, '-'));

                                string zipFileName = outputFileName + ".zip";

                                // The configuration text is taken from the first record's ConfigId
                                // only and is written as the first line of the CSV.
                                Config config = db.GetChamberConfiguration(resultset.First().ConfigId);

                                StringBuilder outputReadout = new StringBuilder();
                                outputReadout.AppendLine(config.Configuration);
                                foreach (DeviceData data in resultset)
                                {
                                    foreach (string ds in data.DataSamples)
                                    {
                                        // Records were chosen by their four-hour span, so each
                                        // sample line is checked again against the exact requested
                                        // range.
                                        if (IsDataInDateRange(ds, export.StartDate, export.EndDate))
                                        {
                                            outputReadout.AppendLine(ds);
                                        }
                                    }
                                }

                                // The archive must be disposed before ToArray, because disposing
                                // the ZipArchive writes the zip's closing directory; reading the
                                // stream any earlier would give an incomplete file.
                                MemoryStream archiveStream = new MemoryStream();
                                using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Create))
                                {
                                    // Disposing the writer flushes the text and closes the entry
                                    // stream before the archive itself is closed.
                                    using (StreamWriter streamWriter = new StreamWriter(archive.CreateEntry(outputFileName + ".csv").Open()))
                                    {
                                        streamWriter.Write(outputReadout.ToString());
                                    }
                                }

                                byte[] byteArray = archiveStream.ToArray();
                                return new Response
                                {
                                    Headers = {
                                        { "Content-Disposition", "attachment; filename=" + zipFileName }
                                    },
                                    ContentType = "application/zip",
                                    Contents = str =>
                                    {
                                        str.Write(byteArray, 0, byteArray.Length);
                                        return;
                                    }
                                };
                            }
                            catch (Exception ex)
                            {
                                // On failure the error is logged and control falls through to the
                                // redirect below.
                                log.Error(ex, "Failed to export request with id " + c.Id);
                            }
                        }
                    }
                }

                // Reached when no record overlaps the range, nothing matches, the user is not
                // authorized for the chamber, or the archive could not be built.
                return Response.AsRedirect("/Export/Index");
            };
        }

        /// <summary>
        /// Each request becomes a row of four strings: a download link, the chamber serial number,
        /// and the start and end dates in invariant-culture form.
        /// </summary>
        public Response GetExports(IEnumerable<ExportRequest> exports)
        {
            List<List<string>> rows = new List<List<string>>();
            foreach (ExportRequest er in exports)
            {
                try
                {
                    List<string> row = new List<string>
                            {
                                "<a href=\"/Export/Download/" + er.Id + "\" data-key=\"" + er.Id + "\">" + (string.IsNullOrWhiteSpace(er.Description) ? "(None)" : HttpUtility.HtmlEncode(er.Description)) + "</a>",
                                HttpUtility.HtmlEncode(db.GetChamber(er.ChamberId.ToString()).SerialNumber),
                                er.StartDate.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                er.EndDate.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            };

                    rows.Add(row);
                }
                catch (Exception ex)
                {
                    // A request whose row cannot be built, for example when its chamber lookup
                    // throws, is logged and left out; the other rows are still returned.
                    log.Error(ex, "Failed to add export request with id " + er.Id + " to export list");
                }
            }

            // The rows are wrapped in an object under the key "data".
            string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, List<List<string>>>
                {
                    {"data", rows}
                });

            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonResult);
            return new Response
            {
                ContentType = "application/json",
                Contents = s => s.Write(jsonBytes, 0, jsonBytes.Length)
            };
        }

        private object DeleteExport(UserIdentity user)
        {
            // The bound body supplies both the CSRF token and the list of request ids to delete.
            var keyValues = this.Bind<Modules.Shared.KeyValues>();

            // ValidateCsrfToken reads the token from the form, so the bound value is copied there
            // to let validation see a token that came in the bound body.
            Request.Form["NCSRF"] = keyValues.NCSRF;
            try
            {
                this.ValidateCsrfToken();
            }
            catch (CsrfValidationException)
            {
                return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
            }

            foreach (string key in keyValues.Keys)
            {
                // Each id is deleted under the given user's customer id. An empty key list deletes
                // nothing and still returns an empty 200.
                db.DeleteExportRequest(user.CustomerId, key);
            }

            return string.Empty;
        }

        private bool IsDataInDateRange(string ds, DateTime startTime, DateTime endTime)
        {
            // The first five comma-separated fields are read as year, month, day, hour and minute,
            // with seconds set to zero. Fields 10 and 30 in the hour and minute positions give
            // 10:30:00 on that day.
            string[] split = ds.Split(',');
            bool inRange = false;

            int year,
                month,
                day,
                hour,
                minute;

            // If any of the five fields is not an integer, the sample is treated as out of range
            // and is left out.
            if (int.TryParse(split[0], out year)
                && int.TryParse(split[1], out month)
                && int.TryParse(split[2], out day)
                && int.TryParse(split[3], out hour)
                && int.TryParse(split[4], out minute))
            {
                DateTime ts = new DateTime(year, month, day, hour, minute, 0);
                // Both bounds are inclusive, so a sample stamped exactly at the start or end time
                // is kept.
                if (ts >= startTime && ts <= endTime)
                {
                    inRange = true;
                }
            }

            return inRange;
        }
    }
}
