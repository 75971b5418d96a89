/*
 * Checks sign-in on the shared web host: the first administrator signs in and out, while a wrong
 * password, a disabled account and a login post without a CSRF token are refused.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PasswordHashTool;
using Xunit;
using ZenveRia.Core.Web.Services.Authentication;

namespace ZenveRia.Tests
{
    [Collection("Web")]
    public class WebStartTests
    {
        private readonly WebFixture web;

        public WebStartTests(WebFixture web)
        {
            this.web = web;
        }

        [Fact]
        public async Task TheFirstAdministratorSignsInAndOut()
        {
            HttpClient visitor = web.NewVisitor();
            // A visitor not signed in is redirected to the login page; StartsWith allows a query
            // after the path.
            Assert.StartsWith("/account/login", (await visitor.GetAsync("/GetData")).Headers.Location.ToString());

            Assert.Equal("/", await WebFixture.SignIn(visitor, "admin", "admin"));
            HttpResponseMessage home = await visitor.GetAsync("/GetData");
            Assert.Equal(HttpStatusCode.OK, home.StatusCode);
            Assert.Contains("\"data\"", await home.Content.ReadAsStringAsync());

            await visitor.GetAsync("/account/logout");
            // After logout the same request is again answered 303 See Other instead of the data.
            Assert.Equal(HttpStatusCode.SeeOther, (await visitor.GetAsync("/GetData")).StatusCode);
        }

        [Fact]
        public async Task AWrongPasswordAndADisabledAccountAreRefused()
        {
            var disabled = new UserIdentity("disabled", PasswordHashManager.CreateHash("secret")) { Enabled = false };
            disabled.AddClaim("user");
            new UserStore(web.NewDataStore()).AddUser(disabled);
            HttpClient visitor = web.NewVisitor();

            Assert.Equal("/account/login?error=invalid", await WebFixture.SignIn(visitor, "admin", "wrong"));
            // A disabled account gets its own error, with the user name sent back in the query.
            Assert.Equal("/account/login?error=disabled&username=disabled", await WebFixture.SignIn(visitor, "disabled", "secret"));
            Assert.Equal(HttpStatusCode.SeeOther, (await visitor.GetAsync("/GetData")).StatusCode);

            // Without the CSRF token
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "Username", "admin" }, { "Password", "admin" } });
            // The refusal is a 403 answer, not a redirect to the login page.
            Assert.Equal(HttpStatusCode.Forbidden, (await visitor.PostAsync("/account/login", form)).StatusCode);
        }
    }
}
