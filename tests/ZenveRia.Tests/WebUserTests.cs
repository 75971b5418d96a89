/*
 * Drives the user pages as the first administrator and as a customer administrator, checking each
 * answer over HTTP and each change in the store. xUnit makes a new instance per test, so every
 * test gets a fresh user of the admin's customer, added straight to the store with the password
 * "secret". Fields builds a full create or edit form for a user name, and tests change one entry
 * to probe a rule. Stored rereads the test's user, or gives null once it is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;

namespace ZenveRia.Tests
{
    [Collection("Web")]
    public class WebUserTests
    {
        private readonly WebFixture web;
        /// <summary>
        /// A separate store on the host's database: tests check the server's writes through it and
        /// set up data the server then serves.
        /// </summary>
        private readonly DataStore store;
        private readonly string customerId;
        private readonly UserIdentity user;

        public WebUserTests(WebFixture web)
        {
            this.web = web;
            store = web.NewDataStore();
            customerId = WebJobs.Admin(store).CustomerId;
            user = WebJobs.NewUser(store, customerId);
        }

        /// <summary>
        /// Create reads RoleName and Edit reads Role, as the probes below show, so one form serves
        /// both pages.
        /// </summary>
        private Dictionary<string, string> Fields(string userName) => new() { ["UserName"] = userName, ["Password"] = "pw", ["ConfirmPassword"] = "pw",
            ["CustomerId"] = customerId, ["FirstName"] = "First", ["LastName"] = "Changed", ["RoleName"] = "customer", ["Role"] = "customer" };

        private User Stored() => store.GetUsers().SingleOrDefault(u => u.UserId == user.UserId);

        [Fact]
        public async Task AUserIsCreatedAndListed()
        {
            HttpClient admin = await web.Admin();
            string name = "u" + Guid.NewGuid().ToString("N");
            Assert.Contains("name=\"RoleName\"", await admin.GetStringAsync("/User/Create"));

            Dictionary<string, string> fields = Fields(name);
            // Markup in the name checks that the user list encodes it: <i> must come back as
            // &lt;i&gt;.
            fields["FirstName"] = "<i>First</i>";
            Assert.Equal("index", (await WebFixture.PostForm(admin, "/User/Create", fields)).Headers.Location?.ToString());
            // The role customer is stored as the claims "user" then "customer", in that order.
            Assert.Equal(new[] { "user", "customer" }, store.GetUsers().Single(u => u.UserName == name).UserClaims);
            // The list is JSON rows whose first cell is a link with the full name and whose next
            // cell is the user name.
            Assert.Contains($"&lt;i&gt;First&lt;/i&gt; Changed</a>\",\"{name}\",\"", await admin.GetStringAsync("/User/GetUsers"));
        }

        [Fact]
        public async Task ADuplicateUserNameIsRefused()
        {
            HttpResponseMessage answer = await WebFixture.PostForm(await web.Admin(), "/User/Create", Fields(user.UserName));
            // The form comes back with the error rather than a redirect, and the store still holds
            // one user of that name.
            Assert.Contains("Username already exists.", await answer.Content.ReadAsStringAsync());
            Assert.Single(store.GetUsers(), u => u.UserName == user.UserName);
        }

        [Fact]
        public async Task DetailsShowTheUserAndItsActions()
        {
            string html = await (await web.Admin()).GetStringAsync($"/User/Details/{user.UserId}");
            Assert.Contains("<h1>First Last</h1>", html);
            Assert.Contains($"action=\"/User/Delete/{user.UserId}\"", html);
        }

        [Fact]
        public async Task TheRoleIsEdited()
        {
            HttpClient admin = await web.Admin();
            Assert.Contains($"value=\"{user.UserName}\"", await admin.GetStringAsync($"/User/Edit/{user.UserId}"));

            HttpResponseMessage answer = await WebFixture.PostForm(admin, $"/User/Edit/{user.UserId}", Fields(user.UserName));
            Assert.Equal($"/User/Details/{user.UserId}", answer.Headers.Location?.ToString());
            // The edit replaces the claims with those of the role customer and saves the changed
            // last name.
            Assert.Equal(("user,customer", "Changed"), (string.Join(",", Stored().UserClaims), Stored().LastName));

            // Another account's user name is refused
            Assert.Equal(HttpStatusCode.Conflict, (await WebFixture.PostForm(admin, $"/User/Edit/{user.UserId}", Fields("admin"))).StatusCode);
            Assert.Equal(user.UserName, Stored().UserName);
        }

        [Fact]
        public async Task ChambersAreAddedAndRemoved()
        {
            // The user also holds a chamber deleted since: the list still answers
            user.Chambers.Add(DataStore.GenerateNewId().ToString());
            // Writes the stray chamber id to the store, where the server reads the user's chambers
            // from.
            store.UpdateUser(user);
            // A chamber of the admin's customer that the user does not hold, so it is offered for
            // adding.
            string chamberId = store.AddChamber(customerId, Guid.NewGuid().ToString("N")).Id.ToString();
            HttpClient admin = await web.Admin();
            // One token from the details page serves both JSON posts, sent in the body as the
            // NCSRF field.
            string token = await WebFixture.Token(admin, $"/User/Details/{user.UserId}");
            Assert.Contains(chamberId, await admin.GetStringAsync($"/User/GetAddChambers/{user.UserId}"));

            await WebJobs.PostJson(admin, $"/User/AddChamber/{user.UserId}", new { Value = chamberId, NCSRF = token });
            // The chamber list is JSON holding HTML, so the quotes around the data-key value
            // arrive escaped as \".
            Assert.Contains($"data-key=\\\"{chamberId}\\\"", await admin.GetStringAsync($"/User/GetChambers/{user.UserId}"));
            Assert.DoesNotContain(chamberId, await admin.GetStringAsync($"/User/GetAddChambers/{user.UserId}"));

            await WebJobs.PostJson(admin, $"/User/DeleteChambers/{user.UserId}", new { Keys = new[] { chamberId }, NCSRF = token });
            Assert.DoesNotContain(chamberId, await admin.GetStringAsync($"/User/GetChambers/{user.UserId}"));
        }

        [Fact]
        public async Task ALockedUserCannotSignInUntilUnlocked()
        {
            HttpClient admin = await web.Admin();
            Assert.Contains($"action=\"/User/Lock/{user.UserId}\"", await admin.GetStringAsync($"/User/Details/{user.UserId}"));
            // A link followed (a GET) changes nothing
            await admin.GetAsync($"/User/Lock/{user.UserId}");
            Assert.True(Stored().Enabled);
            // Only the POST locks, and it redirects back to the details page.
            Assert.Equal($"/User/Details/{user.UserId}", (await WebFixture.PostForm(admin, $"/User/Lock/{user.UserId}", new())).Headers.Location?.ToString());
            // A locked user is refused with the same disabled error as an account whose Enabled is
            // false.
            Assert.Equal($"/account/login?error=disabled&username={user.UserName}", await WebFixture.SignIn(web.NewVisitor(), user.UserName, "secret"));

            await WebFixture.PostForm(admin, $"/User/Unlock/{user.UserId}", new());
            Assert.Equal("/", await WebFixture.SignIn(web.NewVisitor(), user.UserName, "secret"));
        }

        [Fact]
        public async Task AResetPasswordSignsIn()
        {
            HttpClient admin = await web.Admin();
            Assert.Contains("name=\"NewPassword\"", await admin.GetStringAsync($"/User/ResetPassword/{user.UserId}"));

            await WebFixture.PostForm(admin, $"/User/ResetPassword/{user.UserId}", new() { ["NewPassword"] = "fresh", ["ConfirmPassword"] = "fresh" });
            Assert.Equal("/account/login?error=invalid", await WebFixture.SignIn(web.NewVisitor(), user.UserName, "secret"));
            Assert.Equal("/", await WebFixture.SignIn(web.NewVisitor(), user.UserName, "fresh"));
        }

        [Fact]
        public async Task ACustomerAdministratorManagesTheUsersOfHisCustomerOnly()
        {
            UserIdentity customerAdmin = WebJobs.NewUser(store, customerId);
            customerAdmin.AddClaim("customer");
            // The customer claim is written to the store before signing in, since NewUser has
            // already saved the user.
            store.UpdateUser(customerAdmin);
            HttpClient visitor = await web.SignedIn(customerAdmin);
            string otherCustomerId = store.AddCustomer("Other " + Guid.NewGuid()).Id;
            string foreignChamber = store.AddChamber(otherCustomerId, Guid.NewGuid().ToString("N")).Id.ToString();
            // A user of another customer who holds that customer's chamber.
            UserIdentity foreign = WebJobs.NewUser(store, otherCustomerId, foreignChamber);
            string token = await WebFixture.Token(visitor, $"/User/Details/{user.UserId}");

            // Neither a site administrator nor a user of another customer is created
            string name = "u" + Guid.NewGuid().ToString("N");
            // Each probe changes one entry of an otherwise valid form; both use the same new name,
            // so the check after the loop catches either one being created.
            foreach ((string field, string value) in new[] { ("RoleName", "admin"), ("CustomerId", otherCustomerId) })
            {
                Dictionary<string, string> fields = Fields(name);
                fields[field] = value;
                await WebFixture.PostForm(visitor, "/User/Create", fields);
            }
            Assert.DoesNotContain(store.GetUsers(), u => u.UserName == name);

            // A user of his customer is not made a site administrator; another customer's user is neither edited,
            // given a new password, listed nor robbed of a chamber; no chamber of another customer is handed out
            Dictionary<string, string> toAdmin = Fields(user.UserName);
            toAdmin["Role"] = "admin";
            await WebFixture.PostForm(visitor, $"/User/Edit/{user.UserId}", toAdmin);
            await WebFixture.PostForm(visitor, $"/User/Edit/{foreign.UserId}", Fields(foreign.UserName));
            await WebFixture.PostForm(visitor, $"/User/ResetPassword/{foreign.UserId}", new() { ["NewPassword"] = "fresh", ["ConfirmPassword"] = "fresh" });
            Assert.Equal(HttpStatusCode.Forbidden, (await visitor.GetAsync($"/User/GetChambers/{foreign.UserId}")).StatusCode);
            await WebJobs.PostJson(visitor, $"/User/DeleteChambers/{foreign.UserId}", new { Keys = new[] { foreignChamber }, NCSRF = token });
            await WebJobs.PostJson(visitor, $"/User/AddChamber/{user.UserId}", new { Value = foreignChamber, NCSRF = token });
            User stored = store.GetUsers().Single(u => u.UserId == foreign.UserId);
            // The foreign user keeps his customer, password hash and single chamber, so the edit,
            // the reset and the chamber removal all changed nothing.
            Assert.Equal((otherCustomerId, foreign.Password, foreignChamber), (stored.CustomerId, stored.Password, string.Join(",", stored.Chambers)));
            // The own user keeps only the claim "user" and no chamber, so neither the promotion
            // nor the foreign chamber was applied.
            Assert.Equal(("user", ""), (string.Join(",", Stored().UserClaims), string.Join(",", Stored().Chambers)));

            // A user of his customer he does create
            Assert.Equal("index", (await WebFixture.PostForm(visitor, "/User/Create", Fields(name))).Headers.Location?.ToString());
            Assert.Single(store.GetUsers(), u => u.UserName == name);
        }

        [Fact]
        public async Task AUserIsDeleted()
        {
            HttpResponseMessage answer = await WebFixture.PostForm(await web.Admin(), $"/User/Delete/{user.UserId}", new());
            // Deletion redirects to the absolute "/User/Index", unlike create's relative "index".
            Assert.Equal("/User/Index", answer.Headers.Location?.ToString());
            Assert.Null(Stored());
        }
    }
}
