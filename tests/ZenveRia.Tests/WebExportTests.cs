using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZenveRia.Core.Data;

namespace ZenveRia.Tests
{
    [Collection("Web")]
    public class WebExportTests
    {
        private readonly WebFixture web;
        private readonly DataStore store;
        private readonly Chamber chamber;

        public WebExportTests(WebFixture web)
        {
            this.web = web;
            store = web.NewDataStore();
            chamber = WebJobs.NewChamber(store);
        }

        // Minutes 3 to 8 of the sample
        private ExportRequest NewExport() => store.AddExportRequest(WebJobs.Admin(store).UserId.ToString(), chamber.CustomerId, "Export " + Guid.NewGuid(),
            chamber.Id, WebJobs.Start.AddMinutes(3), WebJobs.Start.AddMinutes(8));

        [Fact]
        public async Task AnExportIsCreatedAndListed()
        {
            HttpClient admin = await web.Admin();
            string guid = Guid.NewGuid().ToString(), description = $"Export <b>{guid}</b>";
            Assert.Contains($"<option value=\"{chamber.Id}\"", await admin.GetStringAsync("/Export/Index"));

            // The zoneless form time 08:03 must come out equal to Start plus three minutes.
            await WebFixture.PostForm(admin, "/Export/Create", new() { ["Description"] = description, ["ChamberId"] = chamber.Id.ToString(),
                ["StartDate"] = "2025-06-02T08:03", ["EndDate"] = "2025-06-02T08:08" });
            ExportRequest export = store.GetExportRequests(chamber.CustomerId).Single(e => e.Description == description);
            Assert.Equal(WebJobs.Start.AddMinutes(3), export.StartDate);
            // The description is escaped in the list. The quotes around the link arrive
            // JSON-escaped as \".
            Assert.Contains($"{export.Id}\\\">Export &lt;b&gt;{guid}&lt;/b&gt;</a>\",\"{chamber.SerialNumber}\"", await admin.GetStringAsync("/Export/GetExports"));
        }

        [Fact]
        public async Task AnExportDownloadsAZipOfTheLinesInRange()
        {
            ExportRequest export = NewExport();

            HttpResponseMessage answer = await (await web.Admin()).GetAsync($"/Export/Download/{export.Id}/");
            using var zip = new ZipArchive(await answer.Content.ReadAsStreamAsync());
            ZipArchiveEntry entry = Assert.Single(zip.Entries);
            // Spaces become hyphens in the file name, so "Export 1b…" becomes "Export-1b….csv".
            Assert.Equal(export.Description.Replace(' ', '-') + ".csv", entry.Name);
            // The header comes first, then minutes 3 to 8 with both ends included, which is six
            // lines. Empty lines are dropped by the split.
            Assert.Equal(new[] { SampleChamber.DataTags }.Concat(Enumerable.Range(3, 6).Select(WebJobs.Line)),
                new StreamReader(entry.Open()).ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public async Task SelectedExportsAreDeleted()
        {
            ExportRequest export = NewExport();
            HttpClient admin = await web.Admin();

            // A JSON post carries the token in its body, taken here from the export page.
            await WebJobs.PostJson(admin, "/Export/Delete", new { Keys = new[] { export.Id }, NCSRF = await WebFixture.Token(admin, "/Export/Index") });
            Assert.Null(store.GetExportRequest(chamber.CustomerId, export.Id));
            Assert.DoesNotContain(export.Id, await admin.GetStringAsync("/Export/GetExports"));
        }

        [Fact]
        public async Task AUserNeitherListsNorDeletesTheExportsOfAnother()
        {
            ExportRequest export = NewExport();
            string adminId = WebJobs.Admin(store).UserId.ToString();
            HttpClient visitor = await web.SignedIn(WebJobs.NewUser(store, chamber.CustomerId, chamber.Id.ToString()));

            Assert.Equal(HttpStatusCode.Forbidden, (await visitor.GetAsync($"/Export/GetExports/{adminId}/")).StatusCode);
            // The visitor names the administrator in the path; the export must survive.
            await WebJobs.PostJson(visitor, $"/Export/Delete/{adminId}", new { Keys = new[] { export.Id }, NCSRF = await WebFixture.Token(visitor, "/Export/Index") });
            Assert.NotNull(store.GetExportRequest(chamber.CustomerId, export.Id));
        }
    }
}
