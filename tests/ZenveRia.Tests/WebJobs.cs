using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PasswordHashTool;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;

namespace ZenveRia.Tests
{
    // The store set-up of the user, chamber and export tests, and the JSON posts of their pages
    public static class WebJobs
    {
        /// <summary>
        /// The Kind is UTC; the sample stamps and the Unix seconds in the chart tests all derive
        /// from this value.
        /// </summary>
        public static readonly DateTime Start = new DateTime(2025, 6, 2, 8, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Single throws unless the shared database holds exactly one "admin".
        /// </summary>
        public static User Admin(IDataStore store) => store.GetUsers().Single(u => u.UserName == "admin");

        // A user "First Last" with the password "secret"
        public static UserIdentity NewUser(IDataStore store, string customerId, params string[] chambers)
        {
            // The unique "u" + GUID name fits the shared database. The hash of "secret" matches
            // WebFixture.SignedIn.
            var user = new UserIdentity("u" + Guid.NewGuid().ToString("N"), PasswordHashManager.CreateHash("secret")) { CustomerId = customerId, FirstName = "First", LastName = "Last" };
            user.AddClaim("user");
            user.Chambers.AddRange(chambers);
            new UserStore(store).AddUser(user);
            return user;
        }

        // A chamber of the admin's customer with twelve sample minutes from Start, temperature 20, 20.5, ...
        public static Chamber NewChamber(IDataStore store)
        {
            // The serial number is a fresh GUID.
            Chamber chamber = store.AddChamber(Admin(store).CustomerId, Guid.NewGuid().ToString("N"));
            SampleChamber.Configure(store, chamber);
            for (int m = 0; m < 12; m++) store.AddChamberData(chamber, Line(m));
            // The chamber is read back so the caller gets what Configure stored.
            return store.GetChamber(chamber.Id.ToString());
        }

        /// <summary>
        /// At minute m the temperature is 20 + 0.5m, so minute 3 gives 21.5.
        /// </summary>
        public static string Line(int minute) => SampleChamber.Line(Start.AddMinutes(minute), 20 + minute * 0.5, 100, "OFF");

        public static Task<HttpResponseMessage> PostJson(HttpClient visitor, string url, object body) =>
            visitor.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
    }
}
