/*
 * Serves the admin pages for customers under the "customer" route prefix: create, edit, delete,
 * details, and an index page whose table rows come from a JSON endpoint. Every handler reads or
 * writes through the injected IDataStore, which is the only state shared between routes apart from
 * the logger. Each POST handler checks the CSRF token before binding the form, and answers 403
 * with a plain-text body when the check fails. Failures are logged. Create re-renders its form
 * with a message, edit does so only for a CustomerExistsException that has a non-empty message,
 * and the other failures redirect to the customer index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZenveRia.Core.Data;
using ZenveRia.Core.Data.Exceptions;
using ZenveRia.Core.Web.Modules.Shared;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Security;
using Newtonsoft.Json;
using NLog;

namespace ZenveRia.Core.Web.Modules.Customer
{
    public class CustomerModule: NancyModule
    {
        /// <summary>
        /// Data store passed in by the constructor; every route below reads and writes customers,
        /// chambers and the data service address through it.
        /// </summary>
        private readonly IDataStore db;
        private readonly Logger log = LogManager.GetCurrentClassLogger();

        public CustomerModule(IDataStore dataStore) : base("customer")
        {
            log.Trace("ChamberModule: Registering routes.");
            db = dataStore;
            // Applies to the whole module, so every route registered below is served only to a
            // user holding the "admin" claim.
            this.RequiresClaims(new List<string>() { "admin" });

            Get["/Create"] = _ =>
            {
                return View["Customer/Create.cshtml", new CustomerViewModel(Context)];
            };
            Post["/Create"] = _ =>
            {
                string message = null;
                // Keeps the name the user typed, so the form can be shown again with it if the
                // insert fails.
                var submitted = new CustomerViewModel();
                try
                {
                    // Runs before binding, so a request with a bad token never reaches the data
                    // store.
                    this.ValidateCsrfToken();
                }
                catch (CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
                }
                try
                {
                    var formData = this.Bind<CustomerViewModel>();
                    submitted.CustomerName = formData.CustomerName;
                    this.db.AddCustomer(formData.CustomerName);
                }
                catch (Exception ex)
                {
                    // A duplicate customer shows the exception's own text. If that text is empty,
                    // message stays empty and the request falls through to the redirect as if it
                    // had succeeded.
                    if (ex is CustomerExistsException)
                    {
                        message = ex.Message;
                        if (!String.IsNullOrEmpty(message))
                        {
                            ViewBag.FormMessage = message;
                        }
                    }
                    else
                    {
                        // Any other failure gets a generic message, so the form is always shown
                        // again rather than redirecting.
                        message = "Failed to create the customer.";
                        ViewBag.FormMessage = message;
                    }
                    this.log.Error(ex, "Failed to create customer");
                }

                // message is set only on the failure paths above, so an empty or null value means
                // the customer was added.
                if (!String.IsNullOrEmpty(message))
                {
                    var cvm = new CustomerViewModel(this.Context);
                    cvm.CustomerName = submitted.CustomerName;
                    return View["Customer/Create", cvm];
                }
                else
                {
                    // Uses 303 See Other so the browser follows with a GET, and refreshing the
                    // page does not post the form again.
                    return Response.AsRedirect("/Customer/Index", RedirectResponse.RedirectType.SeeOther);
                }
            };
            Get["/Edit/{Id}/"] = c =>
            {
                try
                {
                    // Any failure here, including an unknown id, is caught below and turns into a
                    // redirect to the index.
                    var customer = (ZenveRia.Core.Data.Customer)this.db.GetCustomer(c.Id);
                    var cvm = new CustomerViewModel(Context)
                                  {
                                      Id = customer.Id,
                                      CustomerName = customer.CustomerName,
                                  };
                    return View["Customer/Edit.cshtml", cvm];
                }
                catch (Exception ex)
                {
                    log.Error("Failed to open customer with id " + c.Id + " for editing", ex);
                    return Response.AsRedirect("/Customer/Index", RedirectResponse.RedirectType.SeeOther);
                }
            };
            Post["/Edit/{Id}/"] = c =>
            {
                string message = null;
                // Declared outside the try so the catch block can build the edit view from it.
                ZenveRia.Core.Data.Customer customer = null;
                try
                {
                    this.ValidateCsrfToken();
                }
                catch (CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
                }
                try
                {
                    var formData = this.Bind<CustomerViewModel>();
                    // Loads the stored record and replaces only its name, so the other stored
                    // fields go back to UpdateCustomer unchanged.
                    customer = this.db.GetCustomer(c.Id);
                    customer.CustomerName = formData.CustomerName;
                    this.db.UpdateCustomer(customer);
                    return Response.AsRedirect("/Customer/Details/" + customer.Id, RedirectResponse.RedirectType.SeeOther);
                }
                catch (Exception ex)
                {
                    // Only a duplicate-name error with a non-empty message shows the edit form
                    // again; every other failure redirects to the index.
                    if (ex is CustomerExistsException)
                    {
                        message = ex.Message;
                        if (!String.IsNullOrEmpty(message))
                        {
                            ViewBag.FormMessage = message;
                        }
                    }
                    this.log.Error("Failed to update customer with id " + c.Id, ex);

                    if (!String.IsNullOrEmpty(message))
                    {
                        // customer already holds the submitted name from the assignment in the try
                        // block, so the form shows what the user typed, not the stored value.
                        var cvm = new CustomerViewModel(this.Context);
                        cvm.Id = customer.Id;
                        cvm.CustomerName = customer.CustomerName;
                        return View["Customer/edit", cvm];
                    }
                    else
                    {
                        return Response.AsRedirect("/Customer/Index", RedirectResponse.RedirectType.SeeOther);
                    }
                }
            };
            Post["/Delete/{Id}/"] = c =>
            {
                try
                {
                    this.ValidateCsrfToken();
                }
                catch (CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
                }
                try
                {
                    // A failed delete is only logged; the user is still redirected to the index
                    // and sees no error.
                    this.db.DeleteCustomer(c.Id);
                }
                catch (Exception ex)
                {
                    this.log.Error("Failed to delete customer with id " + c.Id, ex);
                }
                return Response.AsRedirect("/Customer/Index", RedirectResponse.RedirectType.SeeOther);
            };
            Get["/Details/{Id}/"] = c =>
            {
                try
                {
                    ZenveRia.Core.Data.Customer customer = db.GetCustomer(c.Id);

                    string dataServiceAddress = null;

                    // The database value is used only when this toggle is on and the lookup
                    // returns non-null. Otherwise the configured address is used, so a null from
                    // the database also falls back to configuration.
                    if (ZenveRia.Core.Web.Configuration.Settings.WebToggles.AllowDataServiceIPOverrideFromDatabase)
                    {
                        dataServiceAddress = db.GetDataServiceAddress();
                    }
                    if (dataServiceAddress == null)
                    {
                        dataServiceAddress = ZenveRia.Core.Web.Configuration.Settings.WebConfig.DataServiceAddress;
                    }

                    var cvm = new CustomerViewModel(Context)
                    {
                        Id = customer.Id,
                        CustomerName = customer.CustomerName,
                        DataServiceAddress = dataServiceAddress
                    };

                    return View["Customer/Details.cshtml", cvm];
                }
                catch (Exception ex)
                {
                    log.Error("Failed to open details for customer with id " + c.Id, ex);
                    return Response.AsRedirect("/Customer/Index", RedirectResponse.RedirectType.SeeOther);
                }
            };

            // Both "/" and "/Index" map to the same handler, which only renders the page shell;
            // its table data is fetched from GetCustomers.
            Get["/"] = Get["/Index"] = _ =>
            {
                return View["Customer/Index.cshtml", new LayoutViewModel(Context)];
            };
            
            Get["/GetCustomers"] = c =>
            {
                // Each row has four string cells: a link to the details page, the name, the number
                // of chambers, and an empty last cell.
                var rows = new List<List<string>>();
                foreach (var customer in this.db.GetCustomers())
                {
                    // The try is per customer, so a failure such as a chamber lookup error drops
                    // only that customer's row and the rest of the list is still returned.
                    try
                    {
                        var row = new List<string>
                                      {
                                          "<a href=\"/Customer/Details/" +
                                          customer.Id.ToString(CultureInfo.InvariantCulture) + "/\">" + customer.Id +
                                          "</a>",
                                          customer.CustomerName,
                                          this.db.GetChambers(customer.Id).Count().ToString(
                                              CultureInfo.InvariantCulture),
                                          String.Empty
                                      };
                        rows.Add(row);
                    }
                    catch (Exception ex)
                    {
                        this.log.Error("Failed to add customer with id " + customer.Id + " to chamber list", ex);
                    }
                }
                // Wraps the rows under a "data" key. For example, customer 7 named "Name" with 3
                // chambers becomes {"data":[["<a
                // href=\"/Customer/Details/7/\">7</a>","Name","3",""]]}.
                var jsonRows = JsonConvert.SerializeObject(new Dictionary<string, List<List<string>>>() { { "data", rows } });
                // Encoded once up front, so the response body can write these bytes straight to
                // the output stream with their exact length.
                var jsonBytes = Encoding.UTF8.GetBytes(jsonRows);
                return new Response
                           {
                               ContentType = "application/json",
                               Contents = s => s.Write(jsonBytes, 0, jsonBytes.Length)
                           };
            };
        }
    }
}
