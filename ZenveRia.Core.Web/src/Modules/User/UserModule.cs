/*
 * Serves the "/user" pages and JSON endpoints for managing user accounts: creating, viewing,
 * editing roles and customers, assigning chambers, resetting passwords, locking, unlocking and
 * deleting. Each handler first checks the caller's claims. It loads the current user from the user
 * store so it can compare CustomerId and the admin claim against the target user. Only then does
 * it change the target and persist it. Every state-changing form post validates the anti-forgery
 * token before doing anything else. The table endpoints build rows of HTML-encoded strings under a
 * "data" key and write them as UTF-8 JSON, while the private helpers turn claim sets into role
 * names and select-list options.
 */
using Newtonsoft.Json;
using NLog;
using Nancy;
using Nancy.Helpers;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Security;
using ZenveRia.Core.Web.Modules.Shared;
using ZenveRia.Core.Web.Services.Authentication;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services;
using System.IO;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

namespace ZenveRia.Core.Web.Modules.User {
    using System;
    using System.Linq;

    /// <summary>
    /// Routes are registered in the constructor, so every handler closes over the injected data
    /// store and user store for the lifetime of the module.
    /// </summary>
    public class UserModule : NancyModule {

        /// <summary>
        /// One logger for the class, used to record chamber rows that could not be built.
        /// </summary>
        private readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The "user" base path prefixes every route below, so "/create" is served at
        /// "/user/create".
        /// </summary>
        public UserModule(IDataStore db, IUserStore userStore) : base("user") {
			log.Trace("ChamberModule: Registering routes.");
			// Applies to the whole module, so unauthenticated requests never reach any handler and
			// Context.CurrentUser can be dereferenced inside them.
			this.RequiresAuthentication();

			Get["/create"] =   _ => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				var viewModel = MakeCreateViewModel(db, userStore);
				return View["User/Create.cshtml", viewModel];
			};

			Post["/create"] =   _ => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				try {
					this.ValidateCsrfToken();
				} catch (Nancy.Security.CsrfValidationException) {
					return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
				}

				// The allowed options are rebuilt from the caller's own rights rather than trusted
				// from the form. For a non-admin the lists hold only their own customer and no
				// "admin" role, so posting role "admin" or another CustomerId redirects to index
				// without creating anything.
				var form = this.Bind<CreateViewModel>();
				var viewModel = MakeCreateViewModel(db, userStore);
				if (!viewModel.Roles.Any(r => r.Value == form.RoleName) || !viewModel.Customers.Any(c => c.Value == form.CustomerId))
					return Response.AsRedirect("index");

				// The account is created only when no user already has this user name.
				if (userStore.FindByUserName(form.UserName) == null) {
					// Only the hash from PasswordHashManager is stored on the identity, not the
					// posted password.
					var user = new UserIdentity(form.UserName, PasswordHashTool.PasswordHashManager.CreateHash(form.Password)) {
						CustomerId = form.CustomerId,
						EmailAddress = form.EmailAddress,
						FirstName = form.FirstName,
						LastName = form.LastName
					};
					// Every account carries the base "user" claim. Role "customer" therefore
					// yields the claims {user, customer}, and role "user" yields just {user}.
					user.AddClaim("user");
					if (form.RoleName != "user") user.AddClaim(form.RoleName);

					userStore.AddUser(user);
					return Response.AsRedirect("index");
				} else {
					// On a duplicate name the posted fields are copied back so the form re-renders
					// with the user's input and an error. User name and password are not copied
					// back.
					viewModel.CustomerId = form.CustomerId;
					viewModel.FirstName = form.FirstName;
					viewModel.LastName = form.LastName;
					viewModel.EmailAddress = form.EmailAddress;
					viewModel.RoleName = form.RoleName;
					viewModel.ErrorMessage = "Username already exists.";

					return View["User/Create.cshtml", viewModel];
				}
			};

			Get["/Details/{Id}"] =   x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				UserIdentity user = userStore.FindById(x.Id);

				var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);

				// Redirects when the target does not exist, or when a non-admin asks for a user
				// belonging to another customer.
				if (user == null || (!currentUser.HasClaim("admin") && currentUser.CustomerId != user.CustomerId)) {
					return Response.AsRedirect("/index");

				}
				var viewModel = new DetailsViewModel(Context);

				viewModel.FirstName = user.FirstName;
			    viewModel.LastName = user.LastName;
			    viewModel.EmailAddress = user.EmailAddress;

				viewModel.Id = user.UserId.ToString();

				// Chamber ids stored on the user are resolved one by one through the data store.
				viewModel.ChamberList = user.Chambers.Select(c => new DetailsViewModel.Chamber(db.GetChamber(c))).ToList();
				viewModel.Customer = new DetailsViewModel.CustomerWrapper(db.GetCustomer(user.CustomerId));

				// Collects every export request for the chambers of the user's customer, then
				// keeps only those made by this user by comparing string ids.
				viewModel.ExportRequests = db.GetExportRequests(db.GetChambers(user.CustomerId)).Where(e => e.UserId == user.UserId.ToString()).Select(e => new DetailsViewModel.ExportRequest(e, db)).ToList();

				// The reset-password option is offered only for targets holding the "user" or
				// "admin" claim.
				viewModel.CanResetPassword = user.HasAnyClaim(new string[] { "user", "admin" });

				return View["User/Details.cshtml", viewModel];
			};

			Get["/edit/{Id}"] =   x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});

				UserIdentity user = userStore.FindById(x.Id);

				var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);

				if (!currentUser.HasClaim("admin") && currentUser.CustomerId != user.CustomerId) {
					return Response.AsRedirect("/index");

				}

				// Preselects the user's current customer in the list and their highest claim in
				// the role options, so the form opens showing the stored values.
				var viewModel = new EditViewModel(Context){
					CustomerId = user.CustomerId,
					UserName = user.UserName,
					FirstName = user.FirstName,
					LastName = user.LastName,
					EmailAddress = user.EmailAddress,
					Customers = db.GetCustomers().Select( c => new Nancy.ViewEngines.Razor.HtmlHelpers.SelectListItem(c.CustomerName, c.Id, c.Id.Equals(user.CustomerId))).ToList(),
					Roles = GetRoles(GetHighestClaim(user.Claims)),
					Id = user.UserId.ToString(),
					Role = GetRoleFromClaims(user.Claims),
					HasSiteAdminRole = Context.CurrentUser.Claims.Contains("admin")
				};

				return View["User/Edit.cshtml", viewModel];
			};

			Post["/edit/{Id}"] =   x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});

				try {
					this.ValidateCsrfToken();
				} catch (Nancy.Security.CsrfValidationException) {
					return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
				}

				var form = this.Bind<EditViewModel>();
				UserIdentity user = userStore.FindById(x.Id);

				var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);
				// Editing needs CanManageUser on the target. A non-admin must also keep the user
				// in their own customer and may not assign "admin", so a customer admin cannot
				// move users out or promote them to site admin.
				if (!currentUser.CanManageUser(user) || (!currentUser.HasClaim("admin") && (currentUser.CustomerId != form.CustomerId || form.Role == "admin")))
					return Response.AsRedirect("index");

				// Returns 409 only when a different user already holds the requested name. Keeping
				// one's own name matches the same UserId and passes.
				var sameUserName = userStore.FindByUserName(form.UserName);
				if (sameUserName != null && sameUserName.UserId != user.UserId)
					return Response.AsText("Username already exists.").WithStatusCode((HttpStatusCode)409);

				user.EmailAddress = form.EmailAddress;
				user.SetUserName(form.UserName);
				user.CustomerId = form.CustomerId;
				user.FirstName = form.FirstName;
				user.LastName = form.LastName;

				// Only the elevated claims change and the base "user" claim stays. For example,
				// customer to admin turns {user, customer} into {user, admin}. A role value
				// outside the three leaves the claims as they were.
				if (form.Role == "user") {
					user.RemoveClaim("admin");
					user.RemoveClaim("customer");
				} else if (form.Role == "customer") {
					user.RemoveClaim("admin");
					user.AddClaim("customer");
				} else if (form.Role == "admin") {
					user.RemoveClaim("customer");
					user.AddClaim("admin");
				}

				userStore.UpdateUser(user);

				// After saving, the browser goes to the edited user's details page.
				string detailsRoute = "/User/Details/" + x.Id;
				return Response.AsRedirect(detailsRoute);
			};

			// "/" and "/index" share one handler. Adding users is offered only when at least one
			// customer exists, since every user needs a CustomerId.
			Get["/"] =   Get["/index"] = _ => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});

				var customers = db.GetCustomers();

				var userIndex = new UserIndexViewModel(Context) {
					CanAddUser = customers.Any()
				};
				return View["User/Index.cshtml", userIndex];
			};

			Post["/AddChamber/{Id}"] =   x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});

				// The body carries the chamber id in Value and the anti-forgery token in NCSRF.
				var body = this.Bind<Selected>();
				// Anti-forgery token is not in Context.Request.Body so we hack the key into Request.Form
				Request.Form["NCSRF"] = body.NCSRF;
				try {
					this.ValidateCsrfToken();
				} catch (Nancy.Security.CsrfValidationException) {
					return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
				}

				UserIdentity user = userStore.FindById(x.Id);

				var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);

				// The redirect target comes from the posted UserId form field, not from the route
				// Id.
				var detailsRoute = "/User/Details/" + (string)Request.Form.UserId;

				// Besides the customer match, the caller must be authorized for the chamber being
				// added, checked against the data store.
				if ((!currentUser.HasClaim("admin") && currentUser.CustomerId != user.CustomerId) || !currentUser.IsAuthorizedForChamber(body.Value, db)) {
					return Response.AsRedirect(detailsRoute);

				}

				// Appends the chamber id and saves. The empty string below gives the script caller
				// a plain success response.
				user.Chambers.Add(body.Value);

				userStore.UpdateUser(user);

				return string.Empty;
			};

			Post["/DeleteChambers/{Id}"] = x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});

				UserIdentity user = userStore.FindById(x.Id);

				// Keys holds the chamber ids to unassign, and NCSRF the token moved into the form
				// for validation.
				var toRemove = this.Bind<KeyValues>();

				// Anti-forgery token is not in Context.Request.Body so we hack the key into Request.Form
				Request.Form["NCSRF"] = toRemove.NCSRF;
				try {
					this.ValidateCsrfToken();
				} catch (Nancy.Security.CsrfValidationException) {
					return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
				}

				// Returns a bare 403 rather than a redirect, since this endpoint is called from
				// script.
				if (!userStore.FindByUserName(Context.CurrentUser.UserName).CanManageUser(user)) {
					return HttpStatusCode.Forbidden;
				}

				// RemoveAll drops every occurrence of each key. Keys the user does not hold have
				// no effect.
				foreach(var key in toRemove.Keys) {
					user.Chambers.RemoveAll(ch => ch.Equals(key));
				}

				db.UpdateUser(user);

				return string.Empty;
			};


			Get["/GetAddChambers/{Id}"] =   x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});

				UserIdentity user = userStore.FindById(x.Id);

				// Lists the customer's chambers not yet assigned to the user, ordered by serial
				// number, as Name/Id pairs for a picker, e.g. [{"Name":"A","Id":"7"}].
				var s = JsonConvert.SerializeObject(
					db.GetChambers(user.CustomerId)
				      .Where(c => !user.Chambers.Contains(c.Id.ToString()))
				      .OrderBy(c => c.SerialNumber)
				      .Select(c => new Dictionary<string, string>{{"Name", c.Name}, {"Id", c.Id.ToString()}})
				      .ToList());

				// The JSON is serialized once, and the Contents delegate writes those bytes when
				// Nancy sends the response.
				var json = Encoding.UTF8.GetBytes(s);

				Response response = new Response();
				response.ContentType = "application/json";
				response.Contents = (Stream stream) => {     stream.Write(json, 0, json.Length); };

				return response;
			};

			// Access here depends only on CanManageUser for the target user.
			Get["/GetChambers/{Id}"] =   x => {
				UserIdentity user = userStore.FindById(x.Id);
				if (!userStore.FindByUserName(Context.CurrentUser.UserName).CanManageUser(user)) {
					return HttpStatusCode.Forbidden;
				}

				var list = new List<List<string>>();

				IEnumerable<string> chamberIds;
				// Admin targets see every chamber in the store, while other users see only the
				// chamber ids assigned to them.
				if (!user.HasClaim("admin")) {
					chamberIds = user.Chambers;
				} else {
					chamberIds = db.GetAllChambers().Select(c => c.Id.ToString());
				}

				foreach(var chamberId in chamberIds) {
					var ch = db.GetChamber(chamberId);
					// Any failure building a row, such as a missing chamber or customer, is logged
					// and that chamber is skipped, so one bad id does not fail the whole list.
					try{
						var toAdd = new List<string>();
						// Shows the name, or the serial number when the name is null. Stored text
						// is HTML-encoded because the cells are inserted as markup.
						toAdd.Add("<a href=\"/Chamber/Status/" + ch.Id.ToString() + "\" data-key=\"" + ch.Id.ToString() + "\">" + HttpUtility.HtmlEncode(ch.Name ?? ch.SerialNumber) + "</a>");
						toAdd.Add(HttpUtility.HtmlEncode(db.GetCustomer(ch.CustomerId).CustomerName + " - " + ch.CustomerId));
						// The invariant culture keeps the timestamp format independent of the
						// server's locale.
						toAdd.Add(ch.CurrentStatus.Timestamp.ToString(CultureInfo.InvariantCulture));
						toAdd.Add(HttpUtility.HtmlEncode(ch.CurrentStatus.ProgramMode));

						list.Add(toAdd);
					} catch(Exception ex) {
						log.Error(ex, "Failed to add chamber with id " + chamberId + " to chamber list");
					}

				}

				// Produces {"data": [[link, customer, timestamp, mode], ...]}, one inner list per
				// chamber.
				var data = new Dictionary<string, List<List<string>>>{{"data", list }};

				var s = JsonConvert.SerializeObject(data);

				var json = Encoding.UTF8.GetBytes(s);

				Response response = new Response();
				response.ContentType = "application/json";
				response.Contents = (Stream stream) => {     stream.Write(json, 0, json.Length); };

				return response;
			};

			Get["/ResetPassword/{Id}"] = x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				var user = userStore.FindById(x.Id);

				var viewModel = new ResetPasswordViewModel(Context) {
					UserId = user.UserId.ToString(),
					UserName = user.UserName
				};

				return View["ResetPassword.cshtml", viewModel];
			};

			Post["/ResetPassword/{Id}"] = x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				try {
					this.ValidateCsrfToken();
				} catch (Nancy.Security.CsrfValidationException) {
					return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
				}

				var form = this.Bind<ResetPasswordViewModel>();
				var user = userStore.FindById(x.Id);

				// The password changes only when both fields match and the caller can manage the
				// target. Otherwise the request still redirects, with nothing changed.
				if (form.NewPassword.Equals(form.ConfirmPassword) && userStore.FindByUserName(Context.CurrentUser.UserName).CanManageUser(user)) {
					user.SetPassword(form.ConfirmPassword);

					userStore.UpdateUser(user);
				}

				string detailsRoute = "/User/Details/" + x.Id;
				return Response.AsRedirect(detailsRoute);
			};

			Get["/GetUsers"] = x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				IEnumerable<IUser> users;
				// Admins see all users, and customer admins only users sharing their CustomerId.
				if (Context.CurrentUser.HasClaim("admin")) {
					users = userStore.Users;
				} else if (Context.CurrentUser.HasClaim("customer")) {
					var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);
					users = userStore.Users.Where(u => u.CustomerId == currentUser.CustomerId);
				} else {
					users = new List<IUser>();
				}

				var rows = users.Select(u =>
							{
								var toAdd = new List<string>();
								// Builds one six-column row per user: a relative details link with
								// the trimmed full name, user name, customer name, role label,
								// enabled flag and a mailto link.
								toAdd.Add("<a href=\"Details/" + u.UserId + "\">" + HttpUtility.HtmlEncode((u.FirstName + " " + u.LastName).Trim()) + "</a>");
								toAdd.Add(HttpUtility.HtmlEncode(u.UserName));
								// An unresolvable customer shows as an empty cell instead of
								// failing the whole list.
								toAdd.Add(HttpUtility.HtmlEncode(TryGetCustomerName(db, u)));
								toAdd.Add(GetRoleFromClaims(u.UserClaims));
								toAdd.Add(u.Enabled.ToString());
								toAdd.Add("<a href=\"mailto:" + HttpUtility.HtmlEncode(u.EmailAddress) + "\">" + HttpUtility.HtmlEncode(u.EmailAddress) + "</a>");
								return toAdd;
							}
					).ToList();

				var data = new Dictionary<string, List<List<string>>>{{"data", rows }};

				var s = JsonConvert.SerializeObject(data);

				var json = Encoding.UTF8.GetBytes(s);

				Response response = new Response();
				response.ContentType = "application/json";
				response.Contents = (Stream stream) => {     stream.Write(json, 0, json.Length); };

				return response;
			};

			Post["/Lock/{Id}"] = x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				try {
					this.ValidateCsrfToken();
				} catch (Nancy.Security.CsrfValidationException) {
					return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
				}

				UserIdentity user = userStore.FindById(x.Id);

				var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);

				string detailsRoute = "/User/Details/" + x.Id;

				// A non-admin acting on a user of another customer is sent back to the details
				// page without a change.
				if (!currentUser.HasClaim("admin") && currentUser.CustomerId != user.CustomerId) {
					return Response.AsRedirect(detailsRoute);
				}

				// Comparing id strings blocks self-locking. For example, a customer admin posting
				// their own Id changes nothing and is still redirected.
				if (currentUser.UserId.ToString() != x.Id) { // Don't allow the user to lock themselves out of the system
					if (currentUser.HasClaim("admin") || (currentUser.HasClaim("customer") && user.CustomerId == currentUser.CustomerId)) {
						user.Enabled = false;
						userStore.UpdateUser(user);
					}
				}

				return Response.AsRedirect(detailsRoute);
			};

			Post["/Unlock/{Id}"] = x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				try {
					this.ValidateCsrfToken();
				} catch (Nancy.Security.CsrfValidationException) {
					return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
				}

				UserIdentity user = userStore.FindById(x.Id);

				var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);

				string detailsRoute = "/User/Details/" + x.Id;

				if (!currentUser.HasClaim("admin") && currentUser.CustomerId != user.CustomerId) {
					return Response.AsRedirect(detailsRoute);
				}

				// The same self-check as Lock, so a caller can never change their own enabled flag
				// here.
				if (currentUser.UserId.ToString() != x.Id) { // Don't allow the user to unlock themselves
					if (currentUser.HasClaim("admin") || (currentUser.HasClaim("customer") && user.CustomerId == currentUser.CustomerId)) {
						user.Enabled = true;
						userStore.UpdateUser(user);
					}
				}

				return Response.AsRedirect(detailsRoute);
			};

			Post["/Delete/{Id}"] = x => {
				Context.CurrentUser.RequiresAnyClaim(new [] { "admin", "customer"});
				try {
					this.ValidateCsrfToken();
				} catch (Nancy.Security.CsrfValidationException) {
					return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
				}

				UserIdentity user = userStore.FindById(x.Id);

				var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);

				// Only admins and users of the owning customer can delete a user
				if (!currentUser.HasClaim("admin") && currentUser.CustomerId != user.CustomerId) {
					return Response.AsRedirect("/User/Index");

				}

				// Deletion happens only for a different user, and only when the caller is an admin
				// or a customer admin of the same customer. Either way the response returns to the
				// user index.
				if (currentUser.UserId.ToString() != x.Id) { // Don't allow the user to delete themselves
					if (currentUser.HasClaim("admin") || (currentUser.HasClaim("customer") && user.CustomerId == currentUser.CustomerId)) {
						userStore.DeleteUser(user);
					}
				}

				return Response.AsRedirect("/User/Index");
			};
		}

		/// <summary>
		/// Binding target for the add-chamber post: Value is the chamber id, and NCSRF is the token
		/// copied into Request.Form before validation.
		/// </summary>
		public class Selected {
			public string Value { get; set; }
			public string NCSRF { get; set; }
		}


	    /// <summary>
	    /// Returns the three fixed role options in order user, customer, admin, marking the one
	    /// equal to selectedRole. A value outside these leaves none selected.
	    /// </summary>
	    private static List<Nancy.ViewEngines.Razor.HtmlHelpers.SelectListItem> GetRoles(string selectedRole = "user")
        {
            return new List<Nancy.ViewEngines.Razor.HtmlHelpers.SelectListItem>{
                new Nancy.ViewEngines.Razor.HtmlHelpers.SelectListItem { Text = "User", Value = "user", Selected = selectedRole == "user" },
                new Nancy.ViewEngines.Razor.HtmlHelpers.SelectListItem { Text = "Customer Administrator", Value = "customer", Selected = selectedRole == "customer"},
                new Nancy.ViewEngines.Razor.HtmlHelpers.SelectListItem { Text = "Site Administrator", Value = "admin", Selected = selectedRole == "admin"}
            };
        }


	    /// <summary>
	    /// A null customer, or any other null reference while reading the name, yields an empty
	    /// string instead of an exception.
	    /// </summary>
	    private static string TryGetCustomerName(IDataStore db, IUser u)
	    {
	        try
	        {
	            return db.GetCustomer(u.CustomerId).CustomerName;
	        }
	        catch (NullReferenceException)
	        {
	            return string.Empty;
	        }
	    }

	    /// <summary>
	    /// Used both to render the create form and to validate its post. Admins get every customer
	    /// and all three roles, while others get only their own customer and the roles without
	    /// "admin". CustomerId defaults to the caller's own.
	    /// </summary>
	    private CreateViewModel MakeCreateViewModel(IDataStore db, IUserStore userStore)
        {
            var viewModel = new CreateViewModel(Context)
            {
                HasSiteAdminRole = Context.CurrentUser.HasClaim("admin")
            };

            if (viewModel.HasSiteAdminRole)
            {
                var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);
                viewModel.CustomerId = currentUser.CustomerId;

                viewModel.Customers = db.GetCustomers().Select(c => new Nancy.ViewEngines.Razor.HtmlHelpers.SelectListItem(c.CustomerName, c.Id, false)).ToList();
                viewModel.Roles = GetRoles();
            } else {
                var currentUser = userStore.FindByUserName(Context.CurrentUser.UserName);
                viewModel.CustomerId = currentUser.CustomerId;
                viewModel.Customers = db.GetCustomers().Where(c => c.Id == currentUser.CustomerId).Select(c => new Nancy.ViewEngines.Razor.HtmlHelpers.SelectListItem(c.CustomerName, c.Id, false)).ToList();

                viewModel.Roles = GetRoles().Where(r => r.Value != "admin").ToList();
            }

            return viewModel;
        }

	    /// <summary>
	    /// Admin outranks customer, so {user, customer, admin} gives "Site Administrator", and a
	    /// set with neither gives "User". The claims are materialized once so each Contains call
	    /// does not re-enumerate the source.
	    /// </summary>
	    private string GetRoleFromClaims(IEnumerable<string> claims)
        {
            var claimsList = claims as IList<string> ?? claims.ToList();
            if (claimsList.Contains("admin"))
                return "Site Administrator";
            if (claimsList.Contains("customer"))
                return "Customer Administrator";

            return "User";
        }

	    /// <summary>
	    /// Uses the same precedence as GetRoleFromClaims but returns the claim value GetRoles
	    /// expects, e.g. {user, customer} gives "customer".
	    /// </summary>
	    private string GetHighestClaim(IEnumerable<string> claims)
        {
            var claimsArray = claims as string[] ?? claims.ToArray();
            if (claimsArray.Contains("admin")) return "admin";
            if (claimsArray.Contains("customer")) return "customer";
            return "user";
        }
    }
}
