using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;

namespace ZenveRia.Tests
{
    /// <summary>
    /// Every class in the "Web" collection shares the single WebFixture, so all these tests run
    /// against one web host and one database.
    /// </summary>
    [Collection("Web")]
    public class WebChamberTests
    {
        private readonly WebFixture web;
        private readonly DataStore store;
        private readonly Chamber chamber;
        private readonly string id;

        public WebChamberTests(WebFixture web)
        {
            this.web = web;
            store = web.NewDataStore();
            // xUnit builds a new instance for each test, so every test gets its own chamber and
            // edits or deletions in one test never reach another.
            chamber = WebJobs.NewChamber(store);
            id = chamber.Id.ToString();
        }

        [Fact]
        public async Task DetailsShowTheInputs()
        {
            string html = await (await web.Admin()).GetStringAsync($"/Chamber/Details/{id}/");
            Assert.Contains("<td>Probe</td><td>C</td>", html);
            Assert.Contains($"action=\"/Chamber/Delete/{id}\"", html);
        }

        [Fact]
        public async Task TheChamberIsEdited()
        {
            HttpClient admin = await web.Admin();
            Assert.Contains("name=\"RecordingResolution\"", await admin.GetStringAsync($"/Chamber/Edit/{id}/"));

            // The name carries markup to check that the list escapes it. The link is only stored
            // here and never fetched.
            HttpResponseMessage answer = await WebFixture.PostForm(admin, $"/Chamber/Edit/{id}/", new() { ["Id"] = id, ["Name"] = "Room <b>7</b>",
                ["ChamberLinkUrl"] = "http://127.0.0.1:1/", ["RecordingResolution"] = "1", ["ExpirationDate"] = "2030-01-31" });
            Assert.Equal($"/Chamber/Details/{id}", answer.Headers.Location?.ToString());
            Chamber edited = store.GetChamber(id);
            // The expiration date is compared by date only, since only a date was posted.
            Assert.Equal(("Room <b>7</b>", "http://127.0.0.1:1/", 1, new DateTime(2030, 1, 31)), (edited.Name, edited.LinkUrl, edited.RecordingResolution, edited.ExpirationDate.Date));
            // The list shows the name as text
            Assert.Contains("Room &lt;b&gt;7&lt;/b&gt;", await admin.GetStringAsync("/Chamber/GetChambers"));
        }

        [Fact]
        public async Task TheChamberIsLockedAndUnlocked()
        {
            HttpClient admin = await web.Admin();
            Assert.Contains($"action=\"/Chamber/Lock/{id}\"", await admin.GetStringAsync($"/Chamber/Details/{id}/"));
            // A link followed (a GET) changes nothing
            await admin.GetAsync($"/Chamber/Lock/{id}/");
            Assert.False(store.GetChamber(id).Locked);
            // An empty field set is enough, because PostForm adds the CSRF token itself.
            await WebFixture.PostForm(admin, $"/Chamber/Lock/{id}/", new());
            Assert.True(store.GetChamber(id).Locked);
            await WebFixture.PostForm(admin, $"/Chamber/Unlock/{id}/", new());
            Assert.False(store.GetChamber(id).Locked);
        }

        [Fact]
        public async Task TheChamberIsDeleted()
        {
            HttpResponseMessage answer = await WebFixture.PostForm(await web.Admin(), $"/Chamber/Delete/{id}/", new());
            Assert.Equal("/Chamber/Index", answer.Headers.Location?.ToString());
            Assert.Null(store.GetChamber(id));
        }

        [Fact]
        public async Task AnotherUsersChambersAreListedToAdministratorsOnly()
        {
            // The user holds this chamber only.
            UserIdentity user = WebJobs.NewUser(store, chamber.CustomerId, id);
            Assert.Contains(id, await (await web.Admin()).GetStringAsync($"/Chamber/GetChambers/{user.UserId}"));
            // The user asks for the administrator's list and is refused.
            Assert.Equal(HttpStatusCode.Forbidden, (await (await web.SignedIn(user)).GetAsync($"/Chamber/GetChambers/{WebJobs.Admin(store).UserId}")).StatusCode);
        }

        [Fact]
        public async Task TheChartHasTheSampleMinutes()
        {
            HttpClient admin = await web.Admin();
            Assert.Contains("id=\"chart\"", await admin.GetStringAsync($"/Chamber/Status/{id}"));
            async Task<JObject> Post(string url, object body) => JObject.Parse(await (await WebJobs.PostJson(admin, url, body)).Content.ReadAsStringAsync());

            JObject meta = await Post("/Chamber/GetChartMetadata", new { chamberId = id });
            // Here first is Start in Unix seconds (1748851200) and last is twelve minutes later
            // (1748851920). The last stored sample is at first + 660.
            long first = new DateTimeOffset(WebJobs.Start).ToUnixTimeSeconds(), last = first + 12 * 60;
            Assert.Equal((first, last, "Temperature"), ((long)meta["firstTimestamp"], (long)meta["lastTimestamp"], (string)meta["left"][0]));

            JObject chart = await Post("/Chamber/GetChartData", new { chamberId = id, leftAxis = "Temperature", rightAxis = "None", minSlider = first, maxSlider = last });
            // Series 0 holds twelve points, all 25.0.
            Assert.Equal(Enumerable.Repeat(25.0, 12), chart["data"][0].Select(p => (double)p["y"]));
            // Series 1 is the temperature: x = first + 60m and y = 20 + 0.5m. For example, m = 11
            // gives (first + 660, 25.5).
            Assert.Equal(Enumerable.Range(0, 12).Select(m => (first + m * 60, 20 + m * 0.5)), chart["data"][1].Select(p => ((long)p["x"], (double)p["y"])));

            // Without slider bounds the chart spans the stored minutes
            JObject whole = await Post("/Chamber/GetChartData", new { chamberId = id, leftAxis = "Temperature", rightAxis = "None" });
            Assert.Equal(first, whole["data"][1].Min(p => (long)p["x"]));
        }

        [Fact]
        public async Task TheChamberUsersAreListed()
        {
            string userName = WebJobs.NewUser(store, chamber.CustomerId, id).UserName;
            HttpClient admin = await web.Admin();
            Assert.Contains("id=\"users\"", await admin.GetStringAsync($"/Chamber/Users/{id}"));
            Assert.Contains($"[\"{userName}\",\"Last\",\"First\"", await admin.GetStringAsync($"/Chamber/GetUsers/{id}"));
        }

        [Fact]
        public async Task TheControlPageReadsTheDeviceThroughTheProxy()
        {
            const string xml = "<chamber><temperature>23.4</temperature></chamber>";
            // A local listener plays the device and answers exactly one request.
            using var device = new HttpListener();
            device.Prefixes.Add($"http://127.0.0.1:{WebFixture.FreePort()}/");
            device.Start();
            // The single answered request is meant for the ProxyDevice call below, so a second
            // fetch of the device would get no reply.
            _ = device.GetContextAsync().ContinueWith(t => { t.Result.Response.OutputStream.Write(Encoding.UTF8.GetBytes(xml)); t.Result.Response.Close(); });
            chamber.LinkUrl = device.Prefixes.Single() + "status.xml";
            // The link is stored so that the proxy knows it as this chamber's device link.
            store.UpdateChamber(chamber);
            HttpClient admin = await web.Admin();

            Assert.Contains($"data-url=\"{chamber.LinkUrl}\"", await admin.GetStringAsync($"/Chamber/Control/{id}"));
            Assert.Equal(xml, await admin.GetStringAsync("/Chamber/ProxyDevice?url=" + Uri.EscapeDataString(chamber.LinkUrl)));
            // A url that is not HTTP is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/Chamber/ProxyDevice?url=file:///etc/passwd")).StatusCode);
            // Only a chamber's device link is fetched
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/Chamber/ProxyDevice?url=http://127.0.0.1:{WebFixture.FreePort()}/")).StatusCode);
        }
    }
}
